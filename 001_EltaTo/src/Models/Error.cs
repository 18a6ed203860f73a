/*
 * Json.NET shapes for log entries. GenericLog is the envelope that Log.PostAsync fills, serializes
 * and posts. EventLog is one recorded event that can also render itself as a single line of text.
 * Only JsonProperty members are serialized, under the short key names given.
 */
using EltaTo.Extensions;
using Newtonsoft.Json;
using System;

namespace EltaTo.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class GenericLog
    {
        #region Properties
        [JsonProperty("summary")]
        public string Summary { get; set; }
        [JsonProperty("data")]
        public string Data { get; set; }
        [JsonProperty("module")]
        public string Module { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        #endregion
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class EventLog
    {
        #region Properties

        [JsonProperty("desc")]
        public string Description { get; set; }

        [JsonProperty("auth")]
        public bool IsLoggedIn { get; set; }

        [JsonProperty("err")]
        public bool IsError { get; set; }

        [JsonProperty("date")]
        public DateTime DateLogged { get; set; }

        #endregion

        public override string ToString()
        {
            return ToString(" ");
        }
        public string ToString(string delimiter)
        {
            // Fixed widths keep the columns aligned: "in " is padded to three characters to match
            // "out", and the error flag is "X" or a space. With delimiter "|", a logged-in error
            // reads as the time, then "|in |X|" and the description.
            var status = IsLoggedIn ? "in " : "out";
            var state = IsError ? "X" : " ";
            // The pattern hh uses the 12-hour clock with no AM/PM marker.
            return DateLogged.ToEnFormattedString("hh:mm:ss") + delimiter +
                   status + delimiter +
                   state + delimiter +
                   Description;
        }
    }
}
