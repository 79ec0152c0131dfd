/*
 * Maps a JSON reply with an optional integer SendData, a Message and a Location, each left null
 * when absent.
 */
namespace RalviVo.Extensions
{
    internal class ServerResponse
    {
        [Newtonsoft.Json.JsonProperty("SendData")]
        public int? SendData { get; set; }

        [Newtonsoft.Json.JsonProperty("Message")]
        public string Message { get; set; }

        [Newtonsoft.Json.JsonProperty("Location")]
        public string Location { get; set; }
    }
}
