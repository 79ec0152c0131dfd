using IronSoftware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;



namespace RalviVo.Extensions
{
    
    internal static class Utilities
    {
        /// <summary>
        /// The key is stored as Base64 and decoded on each encrypt and decrypt call, so its decoded
        /// length must be a valid AES key size or Aes.Key throws.
        /// </summary>
        private static readonly string EncryptionKey = nmwsyk.ttjrlk(5749);

        /// <summary>
        /// The vendor folder.
        /// </summary>
        private static readonly string VendorFolderName = nmwsyk.ttjrlk(5696);

        /// <summary>
        /// Combines a nested folder list into a single string path, create them if they don't exist, and returns this path
        /// </summary>
        /// <param name="nestedFolderNames"></param>
        /// <returns>returns the parh as string</returns>
        public static string GetCachePath(List<string> nestedFolderNames)
        {
            // This folder is per user, so each user gets a separate cache tree.
            var AppDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (Directory.Exists(AppDataFolderPath))
            {
                // A read-only app data folder would make CreateDirectory fail further down, so the
                // temp folder is used instead.
                bool roAppDataFolderPath = (File.GetAttributes(AppDataFolderPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
                if (roAppDataFolderPath)
                {
                    Logger.Log(nmwsyk.ttjrlk(6665) + AppDataFolderPath + nmwsyk.ttjrlk(6663),ConsoleColor.DarkYellow);
                    AppDataFolderPath = Path.GetTempPath();
                    Logger.Log(nmwsyk.ttjrlk(5612) + AppDataFolderPath + nmwsyk.ttjrlk(5604),ConsoleColor.DarkYellow);
                }
            }

            // The vendor folder always sits between the base folder and the nested names, so every
            // cache path shares one root.
            var folderPath = Path.Combine(AppDataFolderPath, VendorFolderName);

            // Folders are nested in list order; an empty list yields the vendor folder itself.
            foreach (var folder in nestedFolderNames)
            {
                folderPath = Path.Combine(folderPath, folder);
            }

            // An existing folder is returned without logging, so only a first-time creation is
            // logged.
            if (Directory.Exists(folderPath))
            {
                return folderPath;
            }

            try
            {
                // CreateDirectory builds every missing parent in one call and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(folderPath);

                Logger.Log(nmwsyk.ttjrlk(5577) + folderPath + nmwsyk.ttjrlk(5604),ConsoleColor.DarkYellow);

                return folderPath;
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(5521) + folderPath + nmwsyk.ttjrlk(5502) + ex.Message + nmwsyk.ttjrlk(5604), ConsoleColor.DarkYellow);
                // On any failure the bare temp path is returned, not the nested path, so callers
                // can get a folder shared with other programs.
                return Path.GetTempPath();
            }
            
        }

        /// <summary>
        /// Creates folder given the path and returns it
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns>returns the path as string</returns>
        public static string GetCachePath(string folderPath)
        {
            // A single name is wrapped in a list so that both overloads share one creation and
            // fallback path.
            return GetCachePath(new List<string>{folderPath});
        }

        /// <summary>
        /// Checks if Debugger is attached
        /// </summary>
        /// <returns> true or false</returns>
        public static bool IsDebug()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Logger.Log(nmwsyk.ttjrlk(5422), ConsoleColor.DarkYellow);
                return true;
            }

            try
            {
                // On this branch the result is returned directly, so the "not debugging" log
                // further down runs only when the name check throws.
                return (AppDomain.CurrentDomain.FriendlyName.EndsWith(nmwsyk.ttjrlk(5360), StringComparison.InvariantCulture));

            }
            catch
            {
                // Is not .NET Full Framework, ignore error.
            }

            Logger.Log(nmwsyk.ttjrlk(5332),  ConsoleColor.DarkYellow);
            return false;
        }

        /// <summary>
        /// Checks if the current process is running in unit test
        /// </summary>
        /// <returns> return true or false</returns>
        public static bool IsRunningInUnitTest()
        {
            // An attached debugger counts as a unit test run too, so debugging sessions take the
            // same path as tests.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return true;
            }

            try
            {
                // The checks run from cheapest to broadest; the first match returns true and the
                // rest are skipped.
                if (AppDomain.CurrentDomain.FriendlyName.EndsWith(nmwsyk.ttjrlk(5293), StringComparison.InvariantCulture)
                    || AppDomain.CurrentDomain.FriendlyName.Contains(nmwsyk.ttjrlk(5253), StringComparison.InvariantCulture)
                    || Environment.CommandLine.Contains(nmwsyk.ttjrlk(5253), StringComparison.InvariantCulture))
                {
                    return true;
                }
            }
            catch
            {
                // Is not .NET Full Framework, ignore error.
            }

            // Either environment variable matching the expected value, ignoring case, is enough.
            var xunitEnabled = Environment.GetEnvironmentVariable(nmwsyk.ttjrlk(5223));
            var xunitRun = Environment.GetEnvironmentVariable(nmwsyk.ttjrlk(5198));
            if (string.Equals(xunitEnabled, nmwsyk.ttjrlk(5161), StringComparison.InvariantCultureIgnoreCase) || string.Equals(xunitRun, nmwsyk.ttjrlk(5161), StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // This check needs an exact, case-sensitive match, unlike the variable checks above.
            if (Environment.GetEnvironmentVariable(nmwsyk.ttjrlk(5149)) == nmwsyk.ttjrlk(6143) || File.Exists(nmwsyk.ttjrlk(6132)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if the path has the target .net framework
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns>returns true or false</returns>
        public static bool IsTargetDotNetFramework(string folderPath)
        {
            // Matching is by substring anywhere in the path, so a folder name holding either
            // marker also counts.
            return folderPath.Contains(nmwsyk.ttjrlk(5989), StringComparison.InvariantCulture) || folderPath.Contains(nmwsyk.ttjrlk(5938), StringComparison.InvariantCulture);
        }


        /// <summary>
        /// Replaces the last occurrence of the target string
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="targetString"></param>
        /// <param name="replaceWithString"></param>
        /// <returns>return the string value with replaced string</returns>
        public static string ReplaceLast(string sourceString, string targetString, string replaceWithString)
        {
            // LastIndexOf finds the last occurrence, so only that one is replaced.
            int index = sourceString.LastIndexOf(targetString, StringComparison.InvariantCulture);

            // When the target is absent, the source is returned unchanged.
            if(index >= 0)
            {
                return sourceString.Substring(0, index) 
                    + replaceWithString
                    + sourceString.Substring(index + targetString.Length);
            }

            return sourceString;
        }

        /// <summary>
        /// Normalize the string value by remoing white spaces convert them to Uppercaseinvariant
        /// </summary>
        /// <param name="sourceString"></param>
        /// <returns>return converted string</returns>
        public static string Normalized(this string sourceString)
        {
            // Case is converted before trimming and replacing, so the replacement works on
            // upper-case text.
            return sourceString.ToUpperInvariant().Trim().Replace(nmwsyk.ttjrlk(5895), nmwsyk.ttjrlk(5881));
        }

        /// <summary>
        /// Encodes a double length value using Base64 (key length to be encoded)
        /// </summary>
        /// <param name="count">number to be encoded</param>
        /// <returns>Base64 encoded length</returns>
        public static string EncodeLength(double count)
        {
            // GetBytes returns 8 bytes in the machine's native byte order, so the encoded text
            // depends on platform endianness.
            var countBytes = System.BitConverter.GetBytes(count);
            return nmwswk.tcjrta(countBytes, false);
        }

        /// <summary>
        /// Indicates whether the string contains the value using the given comparison.
        /// </summary>
        /// <param name="searchString">strings to search</param>
        /// <param name="value">searching string</param>
        /// <param name="comparisonType"> comparison type</param>
        /// <returns>returns true or false</returns>
        /// <exception cref="ArgumentNullException">Throws exception when the searching string is null</exception>
        public static bool Contains(this string searchString, string value, StringComparison comparisonType)
        {
            // Only value is checked here; a null searchString still throws from IndexOf.
            if (value == null)
            {
                throw new ArgumentNullException(nmwsyk.ttjrlk(5883));
            }

            // The comparison type is passed through, so callers choose culture and case rules.
            return searchString.IndexOf(value, comparisonType) != (-1);
        }

        #region Encrytion
        /// <summary>
        /// Encrypts a given string
        /// </summary>
        /// <param name="source">string to encrypt</param>
        /// <returns>encrypted string</returns>
        public static byte[] EncryptString(string source)
        {
            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Convert.FromBase64String(EncryptionKey);
                // Generate a new random Initialization Vector, this creates a different encrypted text each time
                myAes.GenerateIV();
                var iv = myAes.IV;

                using (var writer = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(writer, myAes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // The text is encoded as UTF-8, and the StreamReader used in DecryptBase64
                        // reads UTF-8 by default, so both ends match.
                        var source_bytes = Encoding.UTF8.GetBytes(source);
                        cryptoStream.Write(source_bytes, 0, source_bytes.Length);
                        // FlushFinalBlock writes the padded last block; without it writer would
                        // lack the final bytes.
                        cryptoStream.FlushFinalBlock();
                        // Output layout is IV followed by ciphertext; DecryptBase64 relies on this
                        // order. Example: a 16-byte IV and 5 bytes of text padded to 16 give 32
                        // bytes.
                        byte[] _result = new byte[iv.Length + writer.ToArray().Length];
                        Array.Copy(iv, _result, iv.Length);
                        Array.Copy(writer.ToArray(), 0, _result, iv.Length, writer.ToArray().Length);
                        return _result;
                    }
                }
            }
        }


        #endregion


        /// <summary>
        /// Encrypts a string and returns it as Base64
        /// </summary>
        /// <param name="sourceString"></param>
        /// <returns>converted string</returns>
        public static string Base64Encrypt(string sourceString)
        {
            return Convert.ToBase64String(EncryptString(sourceString));
        }

        /// <summary>
        /// Decrypts the given bytes.
        /// </summary>
        /// <param name="intToDecrypt"></param>
        /// <returns>returns the decrypted string</returns>
        public static string DecryptBase64(byte[] intToDecrypt)
        {
            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Convert.FromBase64String(EncryptionKey);

                // The IV length is taken from the block size: 128 bits gives 16 bytes, the same
                // length written by EncryptString.
                var _iv = new byte[myAes.BlockSize / 8];
                // Input shorter than the IV makes this length negative and throws before
                // decryption starts.
                byte[] _source_bytes = new byte[intToDecrypt.Length - _iv.Length];


                // The first block-size bytes are the IV and the rest is ciphertext, mirroring
                // EncryptString.
                Array.Copy(intToDecrypt, _iv, _iv.Length);
                Array.Copy(intToDecrypt, _iv.Length, _source_bytes, 0, _source_bytes.Length);

                myAes.IV = _iv;
                using (var reader = new MemoryStream(_source_bytes))
                {
                    using (var cryptoStream = new CryptoStream(reader, myAes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        using (var textReader = new StreamReader(cryptoStream))
                        {
                            return textReader.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decode 
        /// </summary>
        /// <param name="sourceString"></param>
        /// <returns>return the decoded string</returns>
        public static string Base64Decrypt(string sourceString)
        {
            // Base64Encrypt and this method are inverses, provided both use the same key.
            return DecryptBase64(Convert.FromBase64String(sourceString));
        }

        /// <summary>
        /// Extension method which replaces each key of the dictionary in the text with its value
        /// </summary>
        /// <param name="text"></param>
        /// <param name="wordsToBeReplaced"></param>
        /// <returns>returns the converetd string</returns>
        public static string ReplaceWords(this string text, Dictionary<string, string> wordsToBeReplaced)
        {
            // Replacements run in dictionary order, so a later key can match text produced by an
            // earlier value.
            foreach(var entity in wordsToBeReplaced)
            {
                text = text.Replace(entity.Key, entity.Value);
            }

           return text;
        }

        /// <summary>
        /// Check weather the string is in the correct comparision if the string does not contains special chracter return the value
        /// </summary>
        /// <param name="description"></param>
        /// <returns>special chracter check value as string</returns>
        public static string CheckDescriptionAlignment(string description)
        {
            // Returns the marker when the description lacks it, a different suffix when it holds
            // it but does not end with it, and an empty string when it already ends with it.
            if (!description.Contains(nmwsyk.ttjrlk(5855)))
            {
                return nmwsyk.ttjrlk(5855);
            }

            return !description.EndsWith(nmwsyk.ttjrlk(5855)) ? nmwsyk.ttjrlk(5841) : "";
        }

        /// <summary>
        /// Accepts description and shortern the values , checks the range and returns the short description
        /// </summary>
        /// <param name="description"></param>
        /// <returns> returns the shorthand as string</returns>
        public static string ShorthandDescription(string description)
        {
            // Splitting on '-' keeps empty pieces, so doubled dashes still count toward the
            // four-part threshold.
            var levelVersionChanges = description.
                                        Split(new char[] {'-'}).ToList();

            // Fewer than four parts leaves nothing to shorten, so the description is returned
            // unchanged.
            if(levelVersionChanges.Count < 4)
            {
                return description;
            }

            // Only the first part and the last two are kept; every middle part is dropped.
            var vaueList = new List<string>()
            {
                levelVersionChanges[0].Trim().Replace(nmwsyk.ttjrlk(5808),"").Replace(nmwsyk.ttjrlk(5810),""),
                levelVersionChanges[levelVersionChanges.Count-2].Trim().Replace(nmwsyk.ttjrlk(5808),"").Replace(nmwsyk.ttjrlk(5810),""),
                levelVersionChanges[levelVersionChanges.Count-1].Trim().Replace(nmwsyk.ttjrlk(5808),"").Replace(nmwsyk.ttjrlk(5810),"")
            };

            return string.Join(nmwsyk.ttjrlk(5778), vaueList);
        }
    }
}
