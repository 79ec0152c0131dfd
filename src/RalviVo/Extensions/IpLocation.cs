using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RalviVo.Extensions
{
    internal class IpLocation
    {
        [JsonProperty(PropertyName = "ip")]
        public string Ip { get; set; }

        [JsonProperty(PropertyName = "continent_code")]
        public string ContinentCode { get; set; }

        [JsonProperty(PropertyName = "country_code_iso3")]
        public string CountryCodeIso3 { get; set; }

        [JsonProperty(PropertyName = "country_name")]
        public string CountryName { get; set; }

        [JsonProperty(PropertyName = "region_code")]
        public string RegionCode { get; set; }

        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }

        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }

        [JsonProperty(PropertyName = "postal")]
        public string Postal { get; set; }

        [JsonProperty(PropertyName = "timezone")]
        public string Timezone { get; set; }

        /// <summary>
        /// This method will convert the given JSON into <see cref="IpLocation"/> object
        /// </summary>
        /// <param name="json"></param>
        /// <returns><see cref="IpLocation"/> object or null</returns>
        public static IpLocation FromJson(string json)
        {
            // Malformed JSON yields null instead of an exception, so callers must check for null.
            try
            {
                return JsonConvert.DeserializeObject<IpLocation>(json);
            }
            catch (Exception )        // Preventing parse error
            {
                return null;
            }
        }

        /// <summary>
        /// This method will convert the given JSON into <see cref="T:System.Collections.Generic.List`1" /> object
        /// </summary>
        /// <param name="json"></param>
        /// <returns><see cref="T:System.Collections.Generic.List`1" /> object or null</returns>
        public static List<IpLocation> FromJsonList(string json)
        {
            try
            {
                // The list form takes a JSON array; an object or invalid text gives null.
                return JsonConvert.DeserializeObject<List<IpLocation>>(json);
            }
            catch (Exception )        // Preventing parse error
            {
                return null;
            }
        }

        /// <summary>
        /// Convert the class value into string
        /// </summary>
        /// <returns>converted string</returns>
        public override string ToString()
        {
            // Missing fields become empty strings in the concatenation, so separators still
            // appear.
            return ContinentCode + nmwsyk.ttjrlk(5695) + CountryName + nmwsyk.ttjrlk(5695) + Region + nmwsyk.ttjrlk(5695) + City;
        }
    }
}
