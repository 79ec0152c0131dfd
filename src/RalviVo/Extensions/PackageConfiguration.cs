/*
 * Loads a JSON list of package products from a file and picks one for a deployment request. Load
 * deserializes the file with Newtonsoft.Json. FindProduct matches entries by name and prefers one
 * whose version is a prefix of the request's platform. With no name or no name match, it falls
 * back to the entry named Constants.Runtime.
 */
using System;
using System.IO;
using System.Linq;
using IronSoftware;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalviVo.Extensions
{
    internal class PackageConfiguration
    {
        [JsonProperty("configurations")]
        public PackageProduct[] Configurations { get; set; } = new PackageProduct[0];

        public static PackageConfiguration Load(string configurationFile)
        {
            if (!File.Exists(configurationFile))
                throw new System.Exception(Extensions.Constants.configurationsNotFoundExceptionMessage1 + configurationFile + Extensions.Constants.configurationsNotFoundExceptionMessage2);

            var text = File.ReadAllText(configurationFile);
            // The JSON keys come from the JsonProperty attributes below, and fields missing from
            // the JSON keep their initializer defaults.
            var result = JsonConvert.DeserializeObject<PackageConfiguration>(text);
            return result;
        }
    }

    internal class PackageProduct
    {
        [JsonProperty("name")]
        public string Name { get; set; } = null;

        [JsonProperty("version")]
        public string Version { get; set; } = null;

        [JsonProperty("install")]
        public string[] Install { get; set; } = new string[0];

        [JsonProperty("supported")]
        public bool Supported { get; set; } = true;

        [JsonProperty("runtime")]
        public string[] Runtime { get; set; } = new string[0];

        [JsonProperty("verify")]
        public string[] Verify { get; set; } = new string[0];
    }

    internal class PackageProductSelector
    {
        public PackageProduct FindProduct(string configurationFile, DeploymentRequest request)
        {
            if (!File.Exists(configurationFile))
                throw new DeploymentException(Constants.FileNotFoundPart1 + configurationFile + Constants.FileNotFoundPart2);
            var packageProducts = PackageConfiguration.Load(configurationFile);

            PackageProduct specificProduct = null;
            var productName = request.ProductName;
            // The platform is lowercased and trimmed for prefix matching. For example, platform
            // "linuxarm" selects an entry whose version is "Linux", because that version
            // lowercases to "linux".
            var platform = request.Platform.ToString().ToLower().Trim();
            Logger.Log(Constants.PackageProductSearchFor + productName + " on platform by the name of " + platform, ConsoleColor.DarkYellow);

            if (!string.IsNullOrWhiteSpace(productName))
            {
                // Find matching product by name
                var products = packageProducts.Configurations.Where(product => product.Name?.ToLower().Trim() == productName.ToLower().Trim()).ToList();

                // Find specific version of product
                specificProduct = products.FirstOrDefault(product => !string.IsNullOrWhiteSpace(product.Version) && platform.StartsWith(product.Version.ToLower().Trim()))
                              ?? products.FirstOrDefault();
            }

            // Pick a default if no product is specified
            if (specificProduct == null)
            {
                // Used when no name was given or no entry matched it. Only the entry name is
                // lowercased, so Constants.Runtime must already be lowercase to match.
                specificProduct = packageProducts.Configurations.FirstOrDefault(product => product.Name?.ToLower().Trim() == Constants.Runtime);
            }

            // Returns null when neither a name match nor a runtime entry exists.
            return specificProduct;
        }
    }
}
