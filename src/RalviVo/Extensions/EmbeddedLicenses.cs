/*
 * Looks up a license key in a JSON list stored as an embedded resource. TryFindLicense normalizes
 * the key, then reads and parses the resource on every call. It succeeds only when an entry with a
 * matching vuekp also passes catyq for the options' WhenToCheck value, and it then produces a
 * licensed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IronSoftware.Closet;
using Newtonsoft.Json;
using static IronSoftware.Logger;

namespace RalviVo.Extensions
{
    internal static class EmbeddedLicenses
    {
        public static bool TryFindLicense(string key, floageaditio options, out string message)
        {
            message = null;
            
            // Blank or whitespace keys fail before the resource is read, and message stays null.
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var normalizedKey = nmwswu.nnxvjt(key ?? ""); 
            var fileContent = ReadEmbeddedLicenses();
            var licenses = ParseLicenses(fileContent);
            
            // Find license by normalized key
            var foundLicense = licenses.Find(x => x.vuekp == normalizedKey);
            
            // Check if licensed
            if (foundLicense != null && foundLicense.catyq(options.WhenToCheck))
            {
                // The found entry's fwgfh value becomes the detail appended to the licensed
                // message.
                message = LicenseMessages.LicensedMessage(options, foundLicense.fwgfh);
                return true;
            }
            
            return false;
        }

        public static List<BarcodeProNetKingArthur> ParseLicenses(string json)
        {
            try
            {
                // A JSON null yields an empty list rather than null, so callers can call Find
                // without a null check.
                return JsonConvert.DeserializeObject<List<BarcodeProNetKingArthur>>(json) ?? new List<BarcodeProNetKingArthur>();
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged and also treated as an empty list, so every lookup
                // fails instead of throwing.
                Log(gasguifsx.vzgctysbel + ex.Message + gasguifsx.vzgctysbem, ConsoleColor.DarkYellow);
                return new List<BarcodeProNetKingArthur>();
            }
        }

        public static string SerializeLicenses(List<BarcodeProNetKingArthur> licenses)
        {
            return JsonConvert.SerializeObject(licenses, Formatting.Indented);
        }

        private static string ReadEmbeddedLicenses()
        {
            var content = IronSoftware.Licenses.Properties.Resources.pdbqov;
            
            // StreamReader detects a byte-order mark and otherwise reads UTF-8.
            using (var stream = new MemoryStream(content))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
