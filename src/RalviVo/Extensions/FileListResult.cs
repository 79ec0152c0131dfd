/*
 * Maps a JSON reply onto an ok flag, a list of FileEntry items and an error string, and leaves
 * Files null when the reply has no files key.
 */
using System;
using System.Collections.Generic;

namespace RalviVo.Extensions
{
    internal class FileListResult
    {
        [Newtonsoft.Json.JsonProperty("ok")]
        public bool Ok { get; set; }

        [Newtonsoft.Json.JsonProperty("files")]
        public List<FileEntry> Files { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }

        public static FileListResult FromJson(string json)
        {
            // Any exception during parsing yields null, so callers must check for null before
            // reading Ok.
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<FileListResult>(json);
            }
            catch (Exception)        // Preventing parse error
            {
                return null;
            }
        }
    }
}
