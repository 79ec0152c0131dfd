        /*
         * Holds one JSON record for Newtonsoft.Json. Each property maps to the field named in its
         * attribute, so renaming a C# member leaves the JSON names unchanged. Both dates are
         * nullable and stay null when absent. rjcgdh starts true, so a record that omits
         * InternalBlockList reads as true.
         */
        using System;
        using RalviVo.Extensions;
        using Newtonsoft.Json;

        namespace RalviVo.Extensions
        {
            internal class nmwswt : nmwswo
            {
                [JsonProperty("LicenseKey")]
                public string xelrdd { get => _key; set => _key = value; }

                [JsonProperty("Message")]
                public string rjcgde { get => _message; set => _message = value; }

                [JsonProperty("DateFrom")]
                public DateTime? rjcgdf { get => _validFrom; set => _validFrom = value; }

                [JsonProperty("DateTo")]
                public DateTime? rjcgdg { get => _validTo; set => _validTo = value; }

                [JsonProperty("InternalBlockList")]
                public bool rjcgdh { get => _interconnected; set => _interconnected = value; }

                [JsonProperty("BlockType")]
                public nmwsxj rjcgdi { get => _blockType; set => _blockType = value; }

                private string _key;
                private string _message;
                private DateTime? _validFrom;
                private DateTime? _validTo;
                private bool _interconnected = true;
                private nmwsxj _blockType;
            }
        }
