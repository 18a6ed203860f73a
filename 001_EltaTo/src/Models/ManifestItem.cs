/*
 * Json.NET model of one manifest entry: its URL, content type, data string and absolute URL, read
 * and written only through the JsonProperty names.
 */
using Newtonsoft.Json;

namespace EltaTo.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ManifestItem
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("absoluteUrl")]
        public string AbsoluteUrl { get; set; }
    }
}
