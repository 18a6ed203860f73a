using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace EltaTo.Models
{
    /// <summary>
    /// Root of the configuration JSON. Only attributed properties bind, and a section missing from
    /// the JSON stays null. Preserve(AllMembers) keeps the linker from stripping members that
    /// Json.NET reaches only by reflection.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class Configuration
    {
        /// <summary>
        /// Public parameterless constructor that Json.NET uses to create the object.
        /// </summary>
        [JsonConstructor]
        public Configuration() {}

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("analytics")]
        public AnalyticSettings Analytics { get; set; }

        /// <summary>
        /// CookieNames.UserSession names the cookie that BaseApi captures from responses and
        /// substitutes in requests.
        /// </summary>
        [JsonProperty("cookieNames")]
        public CookieSettings CookieNames { get; set; }

        [JsonProperty("contact")]
        public ContactSettings Contact { get; set; }

        /// <summary>
        /// Api supplies endpoint paths such as the user, web search and pharmacy search URLs.
        /// </summary>
        [JsonProperty("api")]
        public ApiSettings Api { get; set; }

        [JsonProperty("navigation")]
        public NavigationSettings Navigation { get; set; }

        [JsonProperty("appProducts")]
        public List<string> AppProducts { get; set; }

        [JsonProperty("events")]
        public EventSettings Events { get; set; }
    }

    [System.Security.SecurityCritical]
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class AnalyticSettings
    {
        [JsonConstructor]
        public AnalyticSettings()
        { }

        [JsonProperty("google")]
        public AnalyticsGoogleSettings Google { get; set; }

        [JsonProperty("xamarin")]
        public AnalyticsXamarinSettings Xamarin { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class AnalyticsGoogleSettings
    {
        [JsonConstructor]
        public AnalyticsGoogleSettings()
        { }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("errorTracking")]
        public bool ErrorTracking { get; set; }

        [JsonProperty("eventTracking")]
        public bool EventTracking { get; set; }

        /// <summary>
        /// Dimension and metric indexes are 0 when their keys are absent.
        /// </summary>
        [JsonProperty("userLoggedInDimension")]
        public int UserLoggedInDimension { get; set; }

        [JsonProperty("userIsProfessionalDimension")]
        public int UserIsProfessionalDimension { get; set; }

        [JsonProperty("userHasAdFreeMetric")]
        public int UserHasAdFreeMetric { get; set; }

        [JsonProperty("userApiMapping")]
        public List<ValueMapping> UserApiMapping { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ValueMapping
    {
        [JsonConstructor]
        public ValueMapping()
        { }
       
        [JsonProperty("valueMap")]
        public string ValueMap { get; set; }

        /// <summary>
        /// Defaults to 0 when the key is absent.
        /// </summary>
        [JsonProperty("dimension")]
        public int Dimension { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class AnalyticsXamarinSettings
    {
        [JsonConstructor]
        public AnalyticsXamarinSettings()
        { }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ContactSettings
    {
        [JsonConstructor]
        public ContactSettings()
        { }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
