/*
 * Parses a license validation reply from JSON and renders it as readable text. FromJson logs JSON
 * errors and returns null. GetDescription fills one StringBuilder in order: key validity, then the
 * key status and key data for a valid key only, then the subscription state, adding Message when
 * the subscription is inactive. If neither KeyIsValid nor SubscriptionIsActive is set, it returns
 * the indented JSON from ToString instead.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace RalviVo.Extensions
{
    internal class LicenseValidationResult
    {
        /// <summary>
        /// SubStatus has no setter, so deserializing fills only SubscriptionIsActive, while
        /// serializing writes the same value under both names.
        /// </summary>
        [JsonProperty("SubStatus")]
        public bool? SubStatus => SubscriptionIsActive;

        [JsonProperty("SubscriptionIsActive")]
        public bool? SubscriptionIsActive { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }

        [JsonProperty("KeyIsValid")]
        public bool? KeyIsValid { get; set; }

        [JsonProperty("KeyData")]
        public nmwsxm KeyData { get; set; }

        [JsonProperty("KeyIsBlocked")]
        public bool KeyIsBlocked { get; set; }

        [JsonProperty("KeyIsOverused")]
        public bool KeyIsOverused { get; set; }

        [JsonProperty("KeyOveruseData")]
        public nmwsxn KeyOveruseData { get; set; }

        public static LicenseValidationResult FromJson(string string_)
        {
            // Only JsonException is caught and logged. Other exceptions propagate, such as the
            // ArgumentNullException raised for null input.
            try
            {
                return JsonConvert.DeserializeObject<LicenseValidationResult>(string_);
            }
            catch (JsonException jsonEx)
            {
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(5680) + jsonEx.Message + nmwsyk.ttjrlk(4588), ConsoleColor.DarkYellow);
                return null;
            }
        }

        /// <summary>
        /// Converts the license validation result into an indented JSON string.
        /// </summary>
        /// <returns>Formatted string</returns>
        public override string ToString()
        {
            var str = JsonConvert.SerializeObject(this, Formatting.Indented);
            return str;
        }

        /// <summary>
        /// Return a formatted string describing the license
        /// </summary>
        /// <returns>Formatted string</returns>
        public string GetDescription()
        {
            var builder = new StringBuilder();
            if (KeyIsValid.HasValue)
            {
                builder.Append(KeyIsValid.Value ? nmwsyk.ttjrlk(4563) : nmwsyk.ttjrlk(4590));
                if (KeyIsValid.Value)
                {
                    AppendKeyStatus(builder);
                    AppendKeyData(builder);
                }
            }

            if (SubscriptionIsActive.HasValue)
            {
                builder.AppendLine(nmwsyk.ttjrlk(4519) + (SubscriptionIsActive.Value ? "" : nmwsyk.ttjrlk(4460)) + nmwsyk.ttjrlk(4449));
                if (SubscriptionIsActive.Value == false)
                {
                    AppendMessage(builder);
                }
            }

            // The builder stays empty only when both KeyIsValid and SubscriptionIsActive are null.
            // The JSON dump keeps the result from being empty.
            return builder.Length > 0 ? builder.ToString() : ToString();
        }

        private void AppendKeyStatus(StringBuilder builder)
        {
            if (KeyData != null)
            {
                // In the second choice the same text is picked whenever kgcnai is true or the key
                // is not blocked. Only kgcnai false together with KeyIsBlocked true picks a
                // different piece.
                builder.Append(nmwsyk.ttjrlk(4441) + (KeyData.kgcnai ? nmwsyk.ttjrlk(4427) : nmwsyk.ttjrlk(4433)) + nmwsyk.ttjrlk(4429) + (KeyData.kgcnai ? nmwsyk.ttjrlk(4421) : KeyIsBlocked ? nmwsyk.ttjrlk(4411) : nmwsyk.ttjrlk(4421)));
                builder.Append(KeyIsBlocked ? nmwsyk.ttjrlk(4389) : nmwsyk.ttjrlk(4400));
            }
            else
            {
                builder.Append(KeyIsBlocked ? nmwsyk.ttjrlk(4259) : nmwsyk.ttjrlk(4335));
            }

            // A valid but blocked key appends Message here, and an inactive subscription appends
            // it again later, so both cases together print it twice.
            if (KeyIsBlocked)
            {
                AppendMessage(builder);
            }
        }

        private void AppendKeyData(StringBuilder builder, bool shortHand = false)
        {
            builder.AppendLine();
            builder.AppendLine(nmwsyk.ttjrlk(4236));
            // KeyData can be null here. AppendLine then receives a null string and writes only a
            // line break. GetDescription passes no argument, so shortHand stays false.
            builder.AppendLine(KeyData?.uxhmpi(shortHand));
        }

        private void AppendMessage(StringBuilder builder)
        {
            builder.AppendLine();
            builder.AppendLine(nmwsyk.ttjrlk(4217));
            // Message sits between the same text piece on both sides. A null Message adds nothing
            // between them.
            builder.AppendLine(nmwsyk.ttjrlk(4195) + Message + nmwsyk.ttjrlk(4195));
        }
    }
}
