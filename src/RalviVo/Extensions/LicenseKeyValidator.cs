/*
 * Validates a product license by comparing several pieces of a License object against each other
 * and against a signed string license. The LicenseKeyValidator constructor decodes everything up
 * front: it checks the key's format, gets a StringLicense from a SerialManager built with the
 * product's public key, decodes the token into a date, and parses a numeric id from the key
 * number. Its public Validate methods then chain private checks (id, type, token date, expiry,
 * calling-assembly date, key hash, signature), stopping at the first failure and turning it into a
 * message through LicenseMessages.AddCallMessage. LicenseKeyVerifier starts a chain of
 * KeyCheckStep classes that each reduce a number and either fail with a message or pass it to the
 * next step.
 */
using Babel.Licensing;
using System;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Every field is set once in the constructor, so an instance that exists has already passed
    /// the format, serial and token decoding checks.
    /// </summary>
    internal class LicenseKeyValidator
    {
        private readonly StringLicense _stringLicense;
        private readonly DateTime _tokenDate;
        private readonly int _licenseId;
        /// <summary>
        /// Public and not readonly; the checks read it on every call, so changing it after
        /// construction changes their results.
        /// </summary>
        public License _license;
        /// <summary>
        /// Any failure in the steps below throws LicensingException or a parse exception, so no
        /// half-built validator can be used.
        /// </summary>
        public LicenseKeyValidator(License license)
        {
            _license = license;
            // Check the key is well formed
            if (!LicenseUtilities.IsProperlyFormedLicenseKeyString(_license.product, out string valueMessage))
                throw new IronSoftware.Exceptions.LicensingException(valueMessage ?? "License key is not properly formed. Should be {0}");

            _stringLicense = InitStringLicense();
            // Must follow InitStringLicense only in that both must succeed; neither reads the
            // other.
            _tokenDate = GetTokenDate(_license.token);
            // Parse a number from the license.
            string s = _license.keyNumber.Split('.').Last();
            _licenseId = Int32.Parse(Regex.Match(s, @"\d+").Value);
        }

        /// <summary>
        /// True if the license key and token validate
        /// </summary>
        /// <param name="context"></param>
        /// <param name="valueMessage"></param>
        /// <returns></returns>
        public bool ValidateNetwork(LicenseContext context, out string valueMessage)
        {
            // Trial licenses skip the date check and go straight to the id, token date and expiry
            // comparisons.
            try
            {
                if (!_license.isTrial)
                {
                    if (!DateIsValid(_license.product.CallingAssemblyDate.Date, context, out valueMessage))
                        return false;
                }

                // Check keys
                if (!PublicKeyIsMatching(context, out valueMessage))
                    return false;

            }
            catch (Exception ex)
            {
                string valueInternal;
                // Only this exception text gets the customer-facing wording with the last three
                // key segments; any other exception message is passed on with an internal prefix.
                if (ex.Message.Contains("because RSAParameters.D is null"))
                {
                    string key = LicenseKey(_license.licenseKey);
                    valueInternal =
                        _license.product.Name + " has a validation error. This could indicate that your " +
                        _license.product.Name + " license has reached its license limit, or that the key '" +
                        key + "' you are using is incorrect, revoked or expired. Could you email support at " +
                        _license.product.SupportEmail + " in case we can help.\r\n";
                    IronSoftware.Logger.Log("[LicenseKeyValidator.ValidateNetwork] FAIL Exception '" + ex.Message + "'\r\n", System.ConsoleColor.DarkYellow);
                }
                else
                {
                    valueInternal = "[LicenseKeyValidator.ValidateNetwork] ERROR: Exception '" + ex.Message + "'\r\n";
                    IronSoftware.Logger.Log(valueInternal, ConsoleColor.DarkYellow);
                }

                // Every exception becomes a false result with a message; callers never see the
                // exception.
                valueMessage = LicenseMessages.AddCallMessage(context, valueInternal);
                return false;
            }

            valueMessage = null;
            return true;
        }

        // Checks the license id, the token date and, where required, the expiry date
        public bool PublicKeyIsMatching(LicenseContext context, out string valueMessage)
        {
            if (!IdIsMatching(context, out valueMessage))
                return false;

            if (!TokenDateIsMatching(context, out valueMessage))
                return false;

            // The stricter expiry comparison runs only when the license's platforms flag is set.
            if (_license.platforms && !LicenseExpiryIsMatching(context, out valueMessage))
                return false;

            valueMessage = null;
            return true;
        }

        public bool ValidateKeysOnline(LicenseContext context, out string valueMessage)
        {
            // Unlike ValidateNetwork, only BabelLicenseException is caught here; any other
            // exception from the checks reaches the caller.
            try
            {
                // Check dates
                if (!_license.isTrial)
                {
                    if (!DateIsValid(_license.product.CallingAssemblyDate.Date, context, out valueMessage))
                        return false;
                }

                // Check keys
                if (!ValidateAllKeys(context, out valueMessage))
                    return false;

            }
            catch (BabelLicenseException be)
            {
                string messageOnline;
                // The revoked case reports the license's expiry date; every other Babel error gets
                // a fixed message and is logged.
                if (be.Message.Contains("One of the keys you're using has been revoked"))
                {
                    messageOnline =
                        " Please contact " + _license.product.Name + " support. License expiry: " +
                        string.Format("{0:d}", _license.expiryDate) + " <" + _license.product.SupportEmail + "> \r\n";
                }
                else
                {
                    messageOnline = " Exception 'because license activation returned messageOnline='\r\n";
                    IronSoftware.Logger.Log(messageOnline, ConsoleColor.DarkYellow);
                }

                valueMessage = LicenseMessages.AddCallMessage(context, messageOnline);
                return false;
            }

            valueMessage = null;
            return true;
        }

        // Checks the license id, the license type, the token date and, where required, the expiry date
        public bool ValidateAllKeys(LicenseContext context, out string valueMessage)
        {
            if (!IdIsMatching(context, out valueMessage))
                return false;

            // The type check is the only step this method adds to the PublicKeyIsMatching
            // sequence.
            if (!TypeIsMatching(context, out valueMessage))
                return false;

            if (!TokenDateIsMatching(context, out valueMessage))
                return false;

            if (_license.platforms && !LicenseExpiryIsMatching(context, out valueMessage))
                return false;

            valueMessage = null;
            return true;
        }

        /// <summary>
        /// Offline checks return only a bool; the date message is discarded through the discard
        /// parameter.
        /// </summary>
        public bool ValidateKeysOffline(DateTime callingAssemblyDate, LicenseContext context)
        {
            if (!_license.isTrial)
            {
                return DateIsValid(callingAssemblyDate, context, out _) && KeyHashAndSignatureAreGood();
            }

            return KeyHashAndSignatureAreGood();
        }

        /// <summary>
        /// KeyHashIsGood runs first and the &amp;&amp; short-circuits, so the signature is hashed
        /// only when the key hash matches.
        /// </summary>
        public bool KeyHashAndSignatureAreGood()
            => KeyHashIsGood() && SignatureIsGood();

        /// <summary>
        /// Same shape as ValidateKeysOffline but checks valkey against the key-and-token hash
        /// instead of the signature.
        /// </summary>
        public bool ValidateTokenOffline(DateTime callingAssemblyDate, LicenseContext context)
        {
            if (!_license.isTrial)
            {
                return DateIsValid(callingAssemblyDate, context, out _) && KeyHashAndTokenAreGood();
            }

            return KeyHashAndTokenAreGood();
        }

        public bool KeyHashAndTokenAreGood()
            => KeyHashIsGood() && KeyAndTokenAreGood();

        #region Non-public methods

        private bool KeyAndTokenAreGood()
        {
            // The hash of this string must equal the stored valkey for the token to be accepted.
            string exceptn = LicenseKeyAndToken();

            string hsdrt9 = LicenseHash.ComputeHash(exceptn);
            return _license.valkey == hsdrt9;
        }

        private bool SignatureIsGood()
        {
            // Fields are joined with '-', with ':' before the token; the serial key goes in
            // reversed and licenseKey without its first dot segment.
            string data = _license.productCode + "-" + _license.keyNumber + "-" + _license.valkey + "-" + reverseKey() +
                ":" + _license.token + "-" + _license.ticket + "-" + LicenseKey(_license.licenseKey, '.');
            // The license id, formatted as plain digits, is encoded with the product key and
            // appended before hashing, so the signature also binds the id.
            string encodedId = LicenseHash.Encode(_licenseId.ToString("D"), LicenseUtilities.ProductKeys[_license.productCode]);
            string hash = LicenseHash.ComputeHash(data + encodedId);
            bool isGood = _license.signature == hash;
            return isGood;
        }

        private bool TypeIsMatching(LicenseContext context, out string valueMessage)
        {
            string keyAndToken = LicenseKeyAndToken();
            string hash = LicenseHash.ComputeHash(keyAndToken);
            // Derives the expected type string from the key-and-token hash and requires it to
            // equal the type inside the signed string license.
            string type = LicenseHash.Transform(hash, LicenseUtilities.ProductKeys[_license.productCode]);
            if (type != _stringLicense.Type)
            {
                string message = "The license type does not match the license key.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                return false;
            }

            valueMessage = null;
            return true;
        }

        private bool KeyHashIsGood()
        {
            // Here the fields are joined with '.', and the result is signed with the product key
            // and compared with the first dot segment of licenseKey.
            string data = _license.productCode + "." + _license.keyNumber + "." + _license.valkey + "." + reverseKey() +
                "." + _license.signature + "." + _license.token + "." + _license.ticket;
            string hash = LicenseHash.Sign(data, LicenseUtilities.ProductKeys[_license.productCode]);
            return hash == _license.licenseKey.Split('.')[0];
        }

        /// <summary>
        /// Compares the signed license's expiry with the decoded token date, allowing up to one day
        /// either way, then requires licenseKey to start with "IRON".
        /// </summary>
        private bool LicenseExpiryIsMatching(LicenseContext context, out string valueMessage)
        {
            DateTime? expireDate = _stringLicense.ExpireDate;
            if (!expireDate.HasValue)
            {
                string message = "The license has no expiry date.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log(valueMessage, ConsoleColor.DarkYellow);
                return false;
            }

            expireDate = _stringLicense.ExpireDate;
            TimeSpan? difference = expireDate - _tokenDate;
            // Example: dates 1.5 days apart fail; 0.9 days apart pass, whichever one is later.
            if (Math.Abs(difference.Value.TotalDays) > 1d)
            {
                string message = "The license expiry date does not match the license token.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log(valueMessage, ConsoleColor.DarkYellow);
                return false;
            }

            if (!StringExtensions.StartsWith(_license.licenseKey, "IRON", StringComparison.InvariantCulture))
            {
                string message = "The license key type is not valid for this license.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log(valueMessage, ConsoleColor.DarkYellow);
                return false;
            }

            valueMessage = null;
            return true;
        }

        private bool TokenDateIsMatching(LicenseContext context, out string valueMessage)
        {
            // Same one-day tolerance as LicenseExpiryIsMatching, but against the License object's
            // own expiryDate, so it runs even when platforms is false.
            if (Math.Abs((_license.expiryDate - _tokenDate).TotalDays) > 1d)
            {
                string message = "The license expiry date does not match the license token.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log(valueMessage, ConsoleColor.DarkYellow);
                return false;
            }

            valueMessage = null;
            return true;
        }

        private bool IdIsMatching(LicenseContext context, out string valueMessage)
        {
            // int.Parse throws if the signed license id is not numeric; in ValidateNetwork that
            // becomes a false result, elsewhere it propagates.
            int id = int.Parse(_stringLicense.Id);
            if (id != _licenseId)
            {
                string message = "The license id does not match the license key.";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log(valueMessage, ConsoleColor.DarkYellow);
                return false;
            }

            valueMessage = null;
            return true;
        }

        private bool DateIsValid(DateTime callingAssemblyDate, LicenseContext context, out string valueMessage)
        {
            // Only the date parts are compared, so a calling-assembly date on the same day as the
            // token date already counts as expired.
            if (callingAssemblyDate.Date >= _tokenDate.Date)
            {
                string message = _license.product.Name +
                    " 7344: This license has expired " +
                    string.Format("({0}, {1:d}).", _license.licenseName, _tokenDate) +
                    "\r\nIt may not work after this date, unless you purchase a new license key. Please contact " +
                    _license.product.Name + " support at " + _license.product.SupportUrl +
                    ".\r\nThe license failed to validate.\r\n";
                valueMessage = LicenseMessages.AddCallMessage(context, message);
                IronSoftware.Logger.Log("[LicenseKeyValidator.DateIsValid] ERROR: license expired", ConsoleColor.DarkYellow);
                return false;
            }

            valueMessage = null;
            return true;
        }

        private StringLicense InitStringLicense()
        {
            // Try to get SerialManager and check the validity of the key at the same time
            try
            {
                SerialManager serialManager = CreateSerialManager();
                // Validate checks the serial key against the product's public key; a bad or
                // foreign key throws, which the catch turns into a LicensingException.
                StringLicense stringLicense = serialManager.Validate(_license.serialKey, null, null);
                return stringLicense;
            }
            catch (Exception ex)
            {
                var messageInternal = "[LicenseKeyValidator.StringLicense] Exception (" + ex.Message +
                    ") instantiating StringLicense() from licenseKey='" + _license.licenseName + "'";
                IronSoftware.Logger.Log(messageInternal, ConsoleColor.DarkYellow);
                throw new IronSoftware.Exceptions.LicensingException(messageInternal);
            }
        }

        /// <summary>
        /// The public key is chosen by product code; an unknown code makes the dictionary lookup
        /// throw inside InitStringLicense's try.
        /// </summary>
        private SerialManager CreateSerialManager()
        {
            SerialManager mgr = new SerialManager
            {
                PublicKey = LicenseUtilities.PublicKeys[_license.productCode]
            };
            return mgr;
        }

        /// <summary>
        /// Keeps the last three dot segments joined by '-': "a.b.c.d.e" gives "c-d-e"; a key with
        /// fewer segments keeps them all.
        /// </summary>
        private static string LicenseKey(string key)
            => string.Join("-", key.Split('.').Reverse().Take(3).Reverse().ToArray());

        private static DateTime GetTokenDate(string xml)
        {
            string key0;
            double dblTest;
            DateTime expireTime;
            // Decode the token
            try
            {
                // Strips two leading characters when the token starts with TokenPrefix and one
                // otherwise, then decodes the rest.
                key0 = xml.StartsWith(License.TokenPrefix, StringComparison.InvariantCulture) ? xml.Substring(2) : xml.Substring(1);
                // The first eight decoded bytes are read as a double counting days since the epoch
                // below; fewer bytes make BitConverter throw, which is reported as a
                // LicensingException.
                dblTest = BitConverter.ToDouble(LicenseEncoding.Decode(key0), 0);
                // Example: a decoded value of 1.5 gives noon on the day after the epoch parsed
                // here with the invariant "d" format.
                expireTime = DateTime.ParseExact("01/01/1970", "d", CultureInfo.InvariantCulture).AddDays(dblTest);
                return expireTime;
            }
            catch (Exception ex)
            {
                var messageInternal = "[LicenseKeyValidator.GetTokenDate] Exception (" + ex.Message +
                    ") decoding XML license token='" + xml + "'.";
                IronSoftware.Logger.Log(messageInternal, ConsoleColor.DarkYellow);
                throw new IronSoftware.Exceptions.LicensingException(messageInternal);
            }
        }

        /// <summary>
        /// Starts with one character of the product key picked by id % 4, so id 42 picks index 2,
        /// followed by "42-keyNumber-ticket-token-yyyy/MM/dd"; the invariant culture keeps the '/'
        /// separators fixed.
        /// </summary>
        private string LicenseKeyAndToken()
            => LicenseUtilities.ProductKeys[_license.productCode][_licenseId % 4] +
                $"{_licenseId}" +
                "-" + _license.keyNumber +
                "-" + _license.ticket +
                "-" + _license.token +
                "-" + _tokenDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Drops the first segment and rejoins the rest: "a.b.c" with '.' gives "b.c".
        /// </summary>
        private static string LicenseKey(string key, char separator)
            => string.Join(separator + "", key.Split(separator).Skip(1).ToArray());

        /// <summary>
        /// The reversed serial key feeds both KeyHashIsGood and SignatureIsGood, so both depend on
        /// the exact serialKey characters.
        /// </summary>
        private string reverseKey()
            => new string(_license.serialKey.Reverse().ToArray());

        #endregion
    }

    internal static class LicenseKeyVerifier
    {
        /// <summary>
        /// Starts the KeyCheckStep chain with a fixed tick; any exception from the chain is
        /// rethrown as a LicensingException carrying the message gathered so far.
        /// </summary>
        public static bool ValidateKeys1_7(string callingProjectName, LicenseContext context, out string valueMessage)
        {
            valueMessage = "";
            try
            {
                ulong change_tick = 1556107769UL;
                return KeyCheckStep1.LicenseKeyCheck(change_tick, callingProjectName, context, out valueMessage);
            }
            catch (Exception ex)
            {
                throw new IronSoftware.Exceptions.LicensingException(context, (valueMessage + "Unexpected error occurred during license validation. More info: " + ex.Message).Trim());
            }
        }
    }

    /// <summary>
    /// Each step reduces the tick modulo its own constant, may flip bits with XOR, runs a length
    /// test and either returns false with a message or passes the tick on.
    /// </summary>
    internal static class KeyCheckStep1
    {
        internal static bool LicenseKeyCheck(ulong change_tick, string callingProjectName, LicenseContext context, out string valueMessage)
        {
            // Traced: 1556107769 % 99510 = 69899, which is not below 11277, so this step passes
            // 69899 on unchanged.
            change_tick %= 99510UL;
            if (change_tick < 11277UL)
            {
                if (change_tick % 620UL < 4UL)
                {
                    change_tick = change_tick ^ 9788UL;
                }

                // int + "5" is string concatenation, so the text has fewer than 3 characters only
                // when the hash is a single digit 0 to 9. String hash codes on .NET Core can
                // change between processes.
                int hashCoder = (change_tick % 45UL).ToString("D").GetHashCode();
                if (Convert.ToString(hashCoder + "5").ToArray().Count() < 3)
                {
                    valueMessage = string.Format("[LicenseKeyCheck] {0:N2}", change_tick);
                    return false;
                }
            }

            return KeyCheckStep2.LicenseKeyCheck1(change_tick, callingProjectName, context, out valueMessage);
        }
    }

    internal static class KeyCheckStep2
    {
        internal static bool LicenseKeyCheck1(ulong change_tick, string callingProjectName, LicenseContext context, out string valueMessage)
        {
            // Traced: 69899 % 10833 = 4901; since 4901 % 969 = 56 is not below 9, no XOR happens,
            // and the hash is taken of "435".
            change_tick %= 10833UL;
            // After the modulo the tick is at most 10832, so this block always runs.
            if (change_tick < 11551UL)
            {
                if (change_tick % 969UL < 9UL)
                {
                    change_tick = change_tick ^ 8944UL;
                }

                int hashCoder = (change_tick % 638UL).ToString("D").GetHashCode();
                if (Convert.ToString(hashCoder + "4").ToArray().Count() < 3)
                {
                    valueMessage = string.Format("[LicenseKeyCheck1] {0:N2}", change_tick);
                    return false;
                }
            }

            return KeyCheckStep3.LicenseKeyCheck2(change_tick, callingProjectName, context, out valueMessage);
        }
    }

    internal static class KeyCheckStep3
    {
        internal static bool LicenseKeyCheck2(ulong change_tick, string callingProjectName, LicenseContext context, out string valueMessage)
        {
            // Traced: 4901 stays 4901, falls below 6675, and 4901 % 40 = 21 skips the XOR; the
            // hashed text is "17".
            change_tick %= 80862UL;
            if (change_tick < 6675UL)
            {
                if (change_tick % 40UL < 5UL)
                {
                    change_tick = change_tick ^ 1138UL;
                }

                int hashCoder = (change_tick % 22UL).ToString("D").GetHashCode();
                if (Convert.ToString(hashCoder + "3").ToArray().Count() < 3)
                {
                    valueMessage = string.Format("[LicenseKeyCheck2] {0:N2}", change_tick);
                    return false;
                }
            }

            return KeyCheckStep4.LicenseKeyCheck3(change_tick, callingProjectName, context, out valueMessage);
        }
    }

    internal static class KeyCheckStep4
    {
        internal static bool LicenseKeyCheck3(ulong change_tick, string callingProjectName, LicenseContext context, out string valueMessage)
        {
            // Traced: 4901 % 4220 = 681, which always passes the 10168 bound; 681 % 129 = 36 skips
            // the XOR, and the hash is of "190".
            change_tick %= 4220UL;
            if (change_tick < 10168UL)
            {
                if (change_tick % 129UL < 9UL)
                {
                    change_tick = change_tick ^ 7234UL;
                }

                int hashCoder = (change_tick % 491UL).ToString("D").GetHashCode();
                if (Convert.ToString(hashCoder + "2").ToArray().Count() < 3)
                {
                    valueMessage = string.Format("[LicenseKeyCheck3] {0:N2}", change_tick);
                    return false;
                }
            }

            return KeyCheckStep5.LicenseKeyCheck4(change_tick, callingProjectName, context, out valueMessage);
        }
    }

    internal static class KeyCheckStep5
    {
        internal static bool LicenseKeyCheck4(ulong change_tick, string callingProjectName, LicenseContext context, out string valueMessage)
        {
            // Traced: 681 stays 681, below 9760; 681 % 1140 = 681 skips the XOR, and the hash is
            // of "681".
            change_tick %= 36088UL;
            if (change_tick < 9760UL)
            {
                if (change_tick % 1140UL < 8UL)
                {
                    change_tick = change_tick ^ 10993UL;
                }

                int hashCoder = (change_tick % 1012UL).ToString("D").GetHashCode();
                if (Convert.ToString(hashCoder + "1").ToArray().Count() < 3)
                {
                    valueMessage = string.Format("[LicenseKeyCheck4] {0:N2}", change_tick);
                    return false;
                }
            }

            // The reduced tick, 681 in the traced run, goes on to the next step with the same
            // context and project name.
            return KeyCheckStep6.LicenseKeyCheck5(change_tick, callingProjectName, context, out valueMessage);
        }
    }
}
