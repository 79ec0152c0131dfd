/*
 * Checks a license key for a product by passing a numeric seed through a chain of static steps.
 * Each step reduces the seed with a modulo, may flip its bits with an XOR and builds a string from
 * it, then either stops with false or hands the seed, key and product to the next step.
 * LicenseValidator.Validate starts the 27-step Validate chain from a fixed seed and wraps any
 * exception in a licensing exception; the last step returns whatever nmwssu.ebcocc decides. A
 * separate three-step Check chain ends in LicenseCheckStep3, which keeps a static flag across
 * calls and otherwise defers to nmwswd.jopinn. The message out parameter is passed by reference
 * down the whole Validate chain, so every write to it lands in the caller's variable.
 */
using System.Linq;

namespace RalviVo.Extensions
{
    internal static class LicenseCheckStep1
    {
        /// <summary>
        /// First link of the Check chain. It returns false only from its own length test; otherwise
        /// it returns LicenseCheckStep2's verdict for the reduced seed.
        /// </summary>
        internal static bool Check(ulong seed, string licenseKey, nmwsmn product)
        {
            // The remainder keeps the seed in 0..111789, so the branch below is taken only for the
            // 75 smallest values.
            seed %= 111790ul;
            if (seed < 75)
            {
                // Inside this branch the seed is below 75, so its remainder by 78 is the seed
                // itself and always under 156. The XOR therefore runs every time, e.g. 5 becomes 5
                // ^ 18530 = 18535.
                if (seed % 78 < 156)
                    seed ^= 18530ul;

                string text = (seed % 52477ul).ToString(nmwsyk.ttjrlk(24818));

                // Counting the array's characters gives the string length. False is returned only
                // if the number text plus the appended text is shorter than three characters.
                if ((text + nmwsyk.ttjrlk(24822)).ToArray().Count() < 3)
                    return false;
            }

            // The seed passed on is the reduced, possibly XORed value, not the caller's original.
            return LicenseCheckStep2.Check(seed, licenseKey, product);
        }
    }

    internal static class LicenseCheckStep2
    {
        /// <summary>
        /// Same shape as the previous step with other constants: it reduces the seed modulo 87463,
        /// runs the same kind of length test and forwards to LicenseCheckStep3.
        /// </summary>
        internal static bool Check(ulong seed, string licenseKey, nmwsmn product)
        {
            seed %= 87463ul;
            if (seed < 100)
            {
                // Seeds reaching here are below 100, so seed % 154 equals the seed and is always
                // under 114. The XOR always applies, e.g. 10 becomes 10 ^ 40007 = 40013.
                if (seed % 154 < 114)
                    seed ^= 40007ul;

                string text = (seed % 73613ul).ToString(nmwsyk.ttjrlk(24780));

                // As in the previous step, this fails only when the combined text has fewer than
                // three characters.
                if ((text + nmwsyk.ttjrlk(24768)).ToArray().Count() < 3)
                    return false;
            }

            return LicenseCheckStep3.Check(seed, licenseKey, product);
        }
    }

    internal static class LicenseCheckStep3
    {
        /// <summary>
        /// Static and shared by every call in the process. Once set to true, nothing shown resets
        /// it, so every later Check returns true without calling nmwswd.jopinn.
        /// </summary>
        internal static bool alreadyValid = false;

        internal static bool Check(ulong seed, string licenseKey, nmwsmn product)
        {
            // Adds the current millisecond (0 to 999), so the seed and every string built from it
            // depend on the moment of the call; e.g. seed 204 at millisecond 500 becomes 704.
            seed += (ulong)System.DateTime.Now.Millisecond;
            // For a ulong that fits in 32 bits, GetHashCode returns the value itself, so the
            // formatted hash here is the seed number again alongside the license key.
            string text = seed.ToString() + string.Format(nmwsyk.ttjrlk(24742), licenseKey, seed.GetHashCode());
            // The comparison runs only while the flag is false. A false result leaves the flag
            // false, and the next call tries again with a fresh, clock-dependent seed.
            if (!alreadyValid)
                alreadyValid = text == seed.ToString(nmwsyk.ttjrlk(24714));
            // Once the flag is set, this branch returns true on this call and on all later ones.
            if (alreadyValid)
            {
                text = string.Format(nmwsyk.ttjrlk(24716), seed.GetHashCode());
                text.Substring(0, text.Length - 1);
                return true;
            }

            // With the flag unset, the outcome is entirely nmwswd.jopinn's verdict on the key and
            // product; the seed is not passed on.
            return nmwswd.jopinn(licenseKey, product);
        }
    }

    internal static class LicenseValidator
    {
        /// <summary>
        /// Entry point of the Validate chain. It returns the chain's verdict, and message is filled
        /// by whichever step or final call writes it.
        /// </summary>
        public static bool Validate(string licenseKey, nmwsmn product, out string message)
        {
            // An out parameter must be assigned before use. Setting it here also gives the catch
            // block an empty starting text if nothing deeper writes it before throwing.
            message = "";
            try
            {
                // The chain always starts from this same value. Traced through the steps, it
                // reaches the final call as 204, as worked out at each step below.
                ulong seed = 1751587478ul;
                return LicenseValidationStep01.Validate(seed, licenseKey, product, out message);
            }
            catch (System.Exception ex)
            {
                // Because message is passed by reference, it holds whatever a deeper step or
                // nmwssu.ebcocc wrote before throwing. The nmwsyk.ttjrlk text and the exception
                // message are appended, and Trim drops surrounding whitespace, for example when
                // message was still empty.
                throw new IronSoftware.Exceptions.LicensingException(product, (message + nmwsyk.ttjrlk(24692) + ex.Message).Trim());
            }
        }
    }

    internal static class LicenseValidationStep01
    {
        /// <summary>
        /// Every Validate step has this shape: reduce the seed, optionally XOR it, and on a
        /// too-short string set message and return false; otherwise pass everything to the next
        /// step.
        /// </summary>
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            // With the fixed start value, the remainder is 1751587478 − 110481 × 15854 = 21704.
            seed %= 110481ul;
            // The block runs only for remainders 0..10087, so 21704 skips it and goes straight to
            // step 02.
            if (seed < 10088)
            {
                // The XOR fires only when the remainder by 1217 is 0..11, e.g. 5 becomes 5 ^ 4565
                // = 4560.
                if (seed % 1217 < 12)
                    seed ^= 4565ul;

                // Only the hash's printed length matters below; the hash value itself is not
                // compared with anything.
                int hash = (seed % 307ul).ToString(nmwsyk.ttjrlk(24683)).GetHashCode();
                // Fails only when the hash digits plus the appended text come to fewer than three
                // characters; an int always prints at least one character.
                if ((hash.ToString() + nmwsyk.ttjrlk(24670)).ToArray().Count() < 3)
                {
                    // The seed placed in the message is the reduced, possibly XORed value, and it
                    // reaches the original caller through the out parameter.
                    message = string.Format(nmwsyk.ttjrlk(24663), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            // Step 02 receives the reduced seed, not the original.
            return LicenseValidationStep02.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep02
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            // 21704 is below 24725, so this remainder leaves the fixed seed unchanged.
            seed %= 24725ul;
            // 21704 is not under 2871, so the fixed seed skips this block and passes on as 21704.
            if (seed < 2871)
            {
                // XOR fires only for remainders by 181 of 0..4, e.g. 2 becomes 2 ^ 2229 = 2231.
                if (seed % 181 < 5)
                    seed ^= 2229ul;

                int hash = (seed % 769ul).ToString(nmwsyk.ttjrlk(24632)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(24623)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(24612), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep03.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep03
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            // The remainder by 250 is 0..249. From 21704 it gives 204 (21704 − 250 × 86), the
            // value every later step sees for the fixed start.
            seed %= 250ul;
            // Since the seed is now under 250, this test always holds and the block always runs.
            if (seed < 10527)
            {
                // 204 % 45 is 24, not under 12, so the fixed seed is not XORed here.
                if (seed % 45 < 12)
                    seed ^= 9785ul;

                int hash = (seed % 907ul).ToString(nmwsyk.ttjrlk(24598)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25597)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25589), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep04.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep04
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            // 204 is below 69215, so it passes through unchanged and enters the block.
            seed %= 69215ul;
            if (seed < 11957)
            {
                // 204 % 469 is 204, so the XOR is skipped for the fixed seed.
                if (seed % 469 < 4)
                    seed ^= 3733ul;

                int hash = (seed % 1131ul).ToString(nmwsyk.ttjrlk(25572)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25560)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25558), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep05.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep05
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 110869ul;
            // 204 is under 1522, so the block runs; the following remainder by 315 is 204, which
            // is not under 2.
            if (seed < 1522)
            {
                if (seed % 315 < 2)
                    seed ^= 7216ul;

                int hash = (seed % 248ul).ToString(nmwsyk.ttjrlk(25512)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25516)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25498), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep06.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep06
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            // For seed 204 the block runs, and 204 % 1221 = 204 skips the XOR.
            seed %= 26820ul;
            if (seed < 5802)
            {
                if (seed % 1221 < 4)
                    seed ^= 6644ul;

                int hash = (seed % 559ul).ToString(nmwsyk.ttjrlk(25469)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25457)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25455), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep07.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep07
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 5486ul;
            // After the remainder by 5486 the seed is 0..5485, so only 5473..5485 skip this block.
            if (seed < 5473)
            {
                if (seed % 653 < 2)
                    seed ^= 2828ul;

                int hash = (seed % 495ul).ToString(nmwsyk.ttjrlk(25409)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25413)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25392), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep08.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep08
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 105043ul;
            // Only seeds 0..495 enter, and 204 does.
            if (seed < 496)
            {
                // Inside the block the seed is at most 495, so its remainder by 540 is itself; the
                // XOR fires only for seeds 0..5.
                if (seed % 540 < 6)
                    seed ^= 10751ul;

                int hash = (seed % 1180ul).ToString(nmwsyk.ttjrlk(25363)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25367)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25349), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep09.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep09
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 64373ul;
            if (seed < 7085)
            {
                // 204 % 544 is 204, so no XOR. A seed of 1 would become 1 ^ 4621 = 4620.
                if (seed % 544 < 2)
                    seed ^= 4621ul;

                int hash = (seed % 271ul).ToString(nmwsyk.ttjrlk(25319)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25307)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25289), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep10.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep10
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 68502ul;
            // 204 is under 1673 and enters; 204 % 897 is not under 5, so no XOR follows.
            if (seed < 1673)
            {
                if (seed % 897 < 5)
                    seed ^= 9291ul;

                int hash = (seed % 908ul).ToString(nmwsyk.ttjrlk(25259)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25263)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25245), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep11.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep11
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 89192ul;
            if (seed < 6462)
            {
                // 204 % 247 is 204, well above 10, so the fixed seed keeps its value.
                if (seed % 247 < 11)
                    seed ^= 4893ul;

                int hash = (seed % 837ul).ToString(nmwsyk.ttjrlk(25212)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25200)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25198), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep12.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep12
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 12368ul;
            // 204 is below 12368 and 1239, so it enters; its remainder by 258 is 204, not under 7.
            if (seed < 1239)
            {
                if (seed % 258 < 7)
                    seed ^= 9451ul;

                int hash = (seed % 1097ul).ToString(nmwsyk.ttjrlk(25153)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25157)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25136), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep13.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep13
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 103032ul;
            if (seed < 8804)
            {
                // Remainders 0..11 by 868 are XORed with 203, e.g. 0 becomes 203; 204 is not.
                if (seed % 868 < 12)
                    seed ^= 203ul;

                int hash = (seed % 232ul).ToString(nmwsyk.ttjrlk(25106)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25110)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25092), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep14.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep14
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 108016ul;
            if (seed < 8991)
            {
                // 204 % 584 is 204, so the XOR is skipped.
                if (seed % 584 < 3)
                    seed ^= 8363ul;

                int hash = (seed % 858ul).ToString(nmwsyk.ttjrlk(32230)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(32218)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(32201), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep15.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep15
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 78138ul;
            if (seed < 4096)
            {
                // Uses the same XOR constant 9451 as step 12; 204 % 838 is not under 5, so it does
                // not fire.
                if (seed % 838 < 5)
                    seed ^= 9451ul;

                int hash = (seed % 950ul).ToString(nmwsyk.ttjrlk(32168)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(32172)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(32157), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep16.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep16
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 28574ul;
            if (seed < 11670)
            {
                if (seed % 1181 < 5)
                    seed ^= 150ul;

                // For the fixed seed, the number formatted here is 204 % 31 = 18.
                int hash = (seed % 31ul).ToString(nmwsyk.ttjrlk(32127)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(32115)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(32110), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep17.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep17
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 13105ul;
            if (seed < 5846)
            {
                // The XOR fires only for remainders 0 and 1 by 603.
                if (seed % 603 < 2)
                    seed ^= 483ul;

                int hash = (seed % 543ul).ToString(nmwsyk.ttjrlk(32065)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(32069)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(32051), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep18.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep18
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 5194ul;
            // After the remainder by 5194 the seed is 0..5193, so the block is skipped only for
            // 4627..5193.
            if (seed < 4627)
            {
                if (seed % 1215 < 9)
                    seed ^= 2618ul;

                int hash = (seed % 306ul).ToString(nmwsyk.ttjrlk(32018)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(32022)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(32004), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep19.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep19
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 86323ul;
            // 204 is under 1228, so the fixed seed enters; 204 % 1125 is not under 6.
            if (seed < 1228)
            {
                if (seed % 1125 < 6)
                    seed ^= 2695ul;

                int hash = (seed % 835ul).ToString(nmwsyk.ttjrlk(31972)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(31960)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(31958), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep20.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep20
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 102941ul;
            if (seed < 10686)
            {
                // 204 % 905 is 204, so no XOR.
                if (seed % 905 < 2)
                    seed ^= 2866ul;

                int hash = (seed % 255ul).ToString(nmwsyk.ttjrlk(25574)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25553)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25529), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep21.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep21
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 85640ul;
            if (seed < 10050)
            {
                // The XOR applies only to remainders 0..3 by 1219.
                if (seed % 1219 < 4)
                    seed ^= 2625ul;

                int hash = (seed % 444ul).ToString(nmwsyk.ttjrlk(25514)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25509)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25485), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep22.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep22
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 30064ul;
            if (seed < 1792)
            {
                // Same XOR constant 9785 as step 03; 204 % 378 is 204, so it does not fire.
                if (seed % 378 < 6)
                    seed ^= 9785ul;

                int hash = (seed % 260ul).ToString(nmwsyk.ttjrlk(25471)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25462)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25438), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep23.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep23
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 15846ul;
            if (seed < 6880)
            {
                // 204 % 710 is 204, not under 12, so the seed is unchanged.
                if (seed % 710 < 12)
                    seed ^= 1393ul;

                int hash = (seed % 736ul).ToString(nmwsyk.ttjrlk(25411)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25403)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25376), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep24.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep24
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 121758ul;
            if (seed < 5308)
            {
                // 204 % 255 is 204, so the XOR is skipped.
                if (seed % 255 < 3)
                    seed ^= 8770ul;

                // For the fixed seed, the number formatted here is 204 % 23 = 20.
                int hash = (seed % 23ul).ToString(nmwsyk.ttjrlk(25365)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25356)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25332), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep25.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep25
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 69478ul;
            if (seed < 1644)
            {
                // The XOR fires only for remainders 0..5 by 1203.
                if (seed % 1203 < 6)
                    seed ^= 3232ul;

                int hash = (seed % 751ul).ToString(nmwsyk.ttjrlk(25305)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25296)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25272), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep26.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep26
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 3649ul;
            // After the remainder by 3649 the seed is at most 3648, so this test always holds, as
            // in step 03.
            if (seed < 8907)
            {
                // 204 % 236 is 204, not under 2, so no XOR.
                if (seed % 236 < 2)
                    seed ^= 4653ul;

                int hash = (seed % 120ul).ToString(nmwsyk.ttjrlk(25261)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25252)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25229), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            return LicenseValidationStep27.Validate(seed, licenseKey, product, out message);
        }
    }

    internal static class LicenseValidationStep27
    {
        internal static bool Validate(ulong seed, string licenseKey, nmwsmn product, out string message)
        {
            seed %= 29660ul;
            if (seed < 9262)
            {
                // 204 % 1164 is 204, so no XOR.
                if (seed % 1164 < 9)
                    seed ^= 7814ul;

                int hash = (seed % 1101ul).ToString(nmwsyk.ttjrlk(25214)).GetHashCode();
                if ((hash.ToString() + nmwsyk.ttjrlk(25193)).ToArray().Count() < 3)
                {
                    message = string.Format(nmwsyk.ttjrlk(25169), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }

            // With the fixed start, nmwssu.ebcocc receives 204. Its return value and anything it
            // writes to message become the result of the whole chain.
            return nmwssu.ebcocc(seed, licenseKey, product, out message);
        }
    }
}
