/*
 * Runs a license key through a fixed chain of checks, LicenseStage01 to LicenseStage13, each of
 * which takes the seed modulo its own constant. A stage does extra work only when that remainder
 * is small, and then may return false early. Otherwise it passes the reduced seed to the next
 * stage, with licenseKey and context unchanged. LicenseStage14.Finish makes the final decision. It
 * returns true at once while its static accepted flag is set, and otherwise returns what
 * nmwswd.jopino says about the key and context.
 */
using IronSoftware.Logger;
using RalviVo.IO;
using System;
using System.Linq;
using System.Runtime.CompilerServices;


namespace RalviVo.Extensions
{
    /// <summary>
    /// First link in the chain: the value it returns comes either from its own early exit or from
    /// everything down to LicenseStage14.Finish.
    /// </summary>
    internal static class LicenseStage01
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            // For example, a seed of 10 stays 10 here and takes the branch below, while 70000
            // becomes 3898 and skips it.
            seed %= 66102ul;
            if ((decimal)seed < new decimal(29))
            {
                // seed % 77 is at most 76, so this test holds on every path into the branch. A
                // seed of 10 becomes 10 ^ 32558 = 32548.
                if (seed % 77ul < 148ul)
                    seed ^= 32558ul;
                // The format string comes from nmwsyk.ttjrlk(31025), so the text produced for
                // 32548 % 5117 = 1846 depends on that call.
                string formatted = (seed % 5117ul).ToString(nmwsyk.ttjrlk(31025));
                // Returns false only when the formatted remainder plus the suffix from
                // nmwsyk.ttjrlk(31021) is shorter than three characters.
                if ((formatted + nmwsyk.ttjrlk(31021)).ToArray().Count() < 3)
                    return false;
            }
            // Forwards the reduced, and possibly XORed, seed. A seed of 32548 passes every later
            // stage without branching, because every later threshold is below its remainder.
            return LicenseStage02.Verify(seed, licenseKey, context);
        }
    }
    /// <summary>
    /// Same pattern as LicenseStage01 with other constants. Only seeds whose remainder mod 93364 is
    /// under 104 reach the branch.
    /// </summary>
    internal static class LicenseStage02
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 93364ul;
            if ((decimal)seed < new decimal(104))
            {
                // Unlike the first stage, this test can fail. A seed of 50 gives 50 % 322 = 50, so
                // it keeps its value and skips the XOR.
                if (seed % 322ul < 44ul)
                    seed ^= 69207ul;
                string formatted = (seed % 17880ul).ToString(nmwsyk.ttjrlk(30982));
                if ((formatted + nmwsyk.ttjrlk(30973)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage03.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage03
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            // 32548 is below 51816, so it passes through unchanged.
            seed %= 51816ul;
            if ((decimal)seed < new decimal(66))
            {
                if (seed % 46ul < 132ul)
                    seed ^= 82659ul;
                string formatted = (seed % 42742ul).ToString(nmwsyk.ttjrlk(30946));
                if ((formatted + nmwsyk.ttjrlk(30831)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage04.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage04
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            // This stage's remainder is also under 42782, so 32548 stays 32548 and goes on to
            // LicenseStage05.
            seed %= 42782ul;
            if ((decimal)seed < new decimal(73))
            {
                if (seed % 104ul < 16ul)
                    seed ^= 78710ul;
                string formatted = (seed % 22999ul).ToString(nmwsyk.ttjrlk(30765));
                if ((formatted + nmwsyk.ttjrlk(30767)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage05.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage05
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            // Here 32548 % 26964 = 5584, which the remaining stages all keep, since each later
            // modulus exceeds it.
            seed %= 26964ul;
            if ((decimal)seed < new decimal(24))
            {
                if (seed % 80ul < 123ul)
                    seed ^= 32387ul;
                string formatted = (seed % 66682ul).ToString(nmwsyk.ttjrlk(30736));
                if ((formatted + nmwsyk.ttjrlk(30738)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage06.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage06
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 27103ul;
            if ((decimal)seed < new decimal(40))
            {
                // This test can fail, since seed % 127 ranges up to 126.
                if (seed % 127ul < 50ul)
                    seed ^= 60610ul;
                string formatted = (seed % 119450ul).ToString(nmwsyk.ttjrlk(30727));
                if ((formatted + nmwsyk.ttjrlk(31737)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage07.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage07
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 124265ul;
            if ((decimal)seed < new decimal(117))
            {
                // seed % 175 is at most 174, so the XOR always applies inside this branch.
                if (seed % 175ul < 199ul)
                    seed ^= 20409ul;
                string formatted = (seed % 51958ul).ToString(nmwsyk.ttjrlk(31722));
                if ((formatted + nmwsyk.ttjrlk(31724)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage08.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage08
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 51067ul;
            if ((decimal)seed < new decimal(86))
            {
                if (seed % 76ul < 174ul)
                    seed ^= 6283ul;
                string formatted = (seed % 74068ul).ToString(nmwsyk.ttjrlk(31697));
                if ((formatted + nmwsyk.ttjrlk(31699)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage09.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage09
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 123926ul;
            if ((decimal)seed < new decimal(109))
            {
                if (seed % 87ul < 132ul)
                    seed ^= 47087ul;
                string formatted = (seed % 65854ul).ToString(nmwsyk.ttjrlk(31685));
                if ((formatted + nmwsyk.ttjrlk(31687)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage10.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage10
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 18685ul;
            if ((decimal)seed < new decimal(25))
            {
                if (seed % 33ul < 74ul)
                    seed ^= 34536ul;
                string formatted = (seed % 85933ul).ToString(nmwsyk.ttjrlk(31663));
                if ((formatted + nmwsyk.ttjrlk(31635)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage11.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage11
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 117378ul;
            if ((decimal)seed < new decimal(51))
            {
                // One of the tests that can fail, because seed % 326 can reach 325.
                if (seed % 326ul < 183ul)
                    seed ^= 119398ul;
                string formatted = (seed % 102536ul).ToString(nmwsyk.ttjrlk(31596));
                if ((formatted + nmwsyk.ttjrlk(31396)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage12.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage12
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 87609ul;
            if ((decimal)seed < new decimal(63))
            {
                if (seed % 82ul < 175ul)
                    seed ^= 58940ul;
                string formatted = (seed % 86677ul).ToString(nmwsyk.ttjrlk(31371));
                if ((formatted + nmwsyk.ttjrlk(31345)).ToArray().Count() < 3)
                    return false;
            }
            return LicenseStage13.Verify(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage13
    {
        internal static bool Verify(ulong seed, string licenseKey, nmwsmn context)
        {
            seed %= 48340ul;
            if ((decimal)seed < new decimal(57))
            {
                // seed % 202 is at most 201, so this test is always true inside the branch.
                if (seed % 202ul < 224ul)
                    seed ^= 47316ul;
                string formatted = (seed % 111573ul).ToString(nmwsyk.ttjrlk(31304));
                if ((formatted + nmwsyk.ttjrlk(31302)).ToArray().Count() < 3)
                    return false;
            }
            // The last Verify stage calls Finish instead of another Verify. Its seed is at most
            // 48339.
            return LicenseStage14.Finish(seed, licenseKey, context);
        }
    }
    internal static class LicenseStage14
    {
        /// <summary>
        /// Static flag shared by all callers of Finish. Once true, nothing in these classes sets it
        /// back to false.
        /// </summary>
        internal static bool accepted;
        internal static bool Finish(ulong seed, string licenseKey, nmwsmn context)
        {
            // Adds the current millisecond, 0 to 999, so the seed used below can differ between
            // calls with the same input. For example, 5584 at 250 ms becomes 5834.
            seed += (ulong)DateTime.Now.Millisecond;
            // Concatenates the decimal seed with text formatted from licenseKey and the seed's
            // hash code, using the pattern from nmwsyk.ttjrlk(31264).
            string formatted = seed.ToString() + string.Format(nmwsyk.ttjrlk(31264), licenseKey, seed.GetHashCode());
            // The comparison runs only while the flag is false, so a single match keeps it true
            // for later calls.
            if (!accepted)
                accepted = formatted == seed.ToString(nmwsyk.ttjrlk(31237));
            // When set, the method returns true without calling nmwswd.jopino, so licenseKey and
            // context go unused on this path.
            if (accepted)
            {
                string stamp = string.Format(nmwsyk.ttjrlk(30201), seed.GetHashCode());
                stamp.Substring(0, stamp.Length - 1);
                return true;
            }
            // Otherwise the outcome of the whole chain is whatever nmwswd.jopino returns for the
            // unchanged key and context.
            return nmwswd.jopino(licenseKey, context);
        }
    }
}
