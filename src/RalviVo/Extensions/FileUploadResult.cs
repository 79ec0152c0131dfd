/*
 * Maps a JSON reply to an upload request onto an ok flag, a file id, an upload URL and an error
 * string.
 */
using System;

namespace RalviVo.Extensions
{
    internal class FileUploadResult
    {
        [Newtonsoft.Json.JsonProperty("ok")]
        public bool Ok { get; set; }

        [Newtonsoft.Json.JsonProperty("file_id")]
        public string FileId { get; set; }

        [Newtonsoft.Json.JsonProperty("upload_url")]
        public string UploadUrl { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }

        public static FileUploadResult FromJson(string json)
        {
            // Malformed JSON or any other parse exception returns null instead of throwing. A null
            // result therefore means the text could not be read, while Ok false means the reply
            // itself reported failure.
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<FileUploadResult>(json);
            }
            catch (Exception)        // Preventing parse error
            {
                return null;
            }
        }
    }
}
