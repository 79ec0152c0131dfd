/*
 * Holds one file's id and title, read from JSON through Newtonsoft property names.
 */
namespace RalviVo.Extensions
{
    internal class FileEntry
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("title")]
        public string Title { get; set; }
    }
}
