/*
 * Json.NET model of the app's configuration document. Configuration is the root, and each of its
 * properties maps one top-level key to a nested settings class, which in turn holds strings,
 * numbers, flags and lists. OptIn serialization means only members marked JsonProperty are read or
 * written. The parameterless JsonConstructor lets Json.NET build each class and then fill its
 * setters. A key missing from the JSON leaves its property at the type default: null for objects,
 * strings and lists, 0 for numbers and false for flags. Code that reads a nested setting therefore
 * gets null for any section the document leaves out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace EltaTo.Models
{
    /// <summary>
    /// OptIn works with the JsonProperty attributes, so a property without one is ignored by
    /// Json.NET. Preserve(AllMembers = true) keeps the linker from stripping setters and
    /// constructors that only Json.NET reaches, through reflection.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class Configuration
    {
        /// <summary>
        /// Json.NET calls this empty constructor first and then assigns each property found in the
        /// JSON, so anything absent keeps its default.
        /// </summary>
        [JsonConstructor]
        public Configuration() {}

        /// <summary>
        /// An absent version key leaves 0.
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("analytics")]
        public AnalyticSettings Analytics { get; set; }

        /// <summary>
        /// Holds cookie names, not values. BaseApi looks up UserSession here, both to replace the
        /// session cookie in outgoing requests and to find it in Set-Cookie headers.
        /// </summary>
        [JsonProperty("cookieNames")]
        public CookieSettings CookieNames { get; set; }

        [JsonProperty("contact")]
        public ContactSettings Contact { get; set; }

        [JsonProperty("api")]
        public ApiSettings Api { get; set; }

        [JsonProperty("navigation")]
        public NavigationSettings Navigation { get; set; }

        /// <summary>
        /// Plain strings. The list is null rather than empty when the key is missing.
        /// </summary>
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
        /// These dimension and metric numbers are plain integers, and each is 0 when its key is
        /// absent.
        /// </summary>
        [JsonProperty("userLoggedInDimension")]
        public int UserLoggedInDimension { get; set; }

        [JsonProperty("userIsProfessionalDimension")]
        public int UserIsProfessionalDimension { get; set; }

        [JsonProperty("userHasAdFreeMetric")]
        public int UserHasAdFreeMetric { get; set; }

        /// <summary>
        /// Each entry pairs a ValueMap string with a Dimension number. An absent key gives a null
        /// list, not an empty one.
        /// </summary>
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

    /// <summary>
    /// Paths of the site's web API and the names of the fields in its answers.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiSettings
    {
        [JsonProperty("search")]
        public ApiSearchSetting Search { get; set; }

        [JsonProperty("searchWeb")]
        public ApiSearchWebSetting SearchWeb { get; set; }

        [JsonProperty("searchPharmacy")]
        public ApiSearchPharmacySetting SearchPharmacy { get; set; }

        [JsonProperty("transaction")]
        public ApiTransactionSetting Transaction { get; set; }

        [JsonProperty("medNotes")]
        public ApiMedNotesSetting MedNotes { get; set; }

        [JsonProperty("log")]
        public ApiLogSetting Log { get; set; }

        [JsonProperty("user")]
        public ApiUserSetting User { get; set; }

        [JsonProperty("validation")]
        public ApiValidationSetting Validation { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiSearchSetting
    {
        /// <summary>
        /// Url and Parameter describe the request, and Mapping holds the field names used to read
        /// the answer.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("parameter")]
        public string Parameter { get; set; }

        [JsonProperty("mapping")]
        public SearchApiMapping Mapping { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class SearchApiMapping
    {
        /// <summary>
        /// Each value is the name of a field in the search answer, not the data itself.
        /// </summary>
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("count")]
        public string Count { get; set; }

        /// <summary>
        /// Section and Item are nested objects of further field names. Either is null if its key is
        /// missing.
        /// </summary>
        [JsonProperty("section")]
        public SearchApiSection Section { get; set; }

        [JsonProperty("item")]
        public SearchApiItem Item { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class SearchApiSection
    {
        [JsonProperty("results")]
        public string Results { get; set; }

        [JsonProperty("heading")]
        public string Heading { get; set; }

        [JsonProperty("items")]
        public string Items { get; set; }
    }

    /// <summary>
    /// An item whose attribute has one of the IgnoreItemAttributes values is left out of the results.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class SearchApiItem
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("auxiliaryLink")]
        public string AuxiliaryLink { get; set; }

        /// <summary>
        /// Json.NET reads each entry as an object with Key and Value members, for example
        /// {"Key":"type","Value":"ad"}. Because Value is typed object, it may hold a string, number
        /// or boolean.
        /// </summary>
        [JsonProperty("ignoreItemAttributes")]
        public List<KeyValuePair<string, object>> IgnoreItemAttributes { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiSearchWebSetting
    {
        /// <summary>
        /// WebApplication.GetSearchPageUrl joins Url, "?", Parameter, "=" and the encoded search
        /// text. A relative Url then gains the site host through GetUrl.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("parameter")]
        public string Parameter { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiSearchPharmacySetting
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Pharmacy.FindByLocationAsync appends this name followed by "=lat,long". FindByZipAsync
        /// uses ParameterZip the same way with the zip number.
        /// </summary>
        [JsonProperty("parameterLocation")]
        public string ParameterLocation { get; set; }

        [JsonProperty("parameterZip")]
        public string ParameterZip { get; set; }

        [JsonProperty("mapping")]
        public SearchPharmacyApiMapping Mapping { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class SearchPharmacyApiMapping
    {
        /// <summary>
        /// Every property in this mapping is a field name in the pharmacy answer, held as a string
        /// even where the field itself holds a number such as a coordinate or distance.
        /// </summary>
        [JsonProperty("results")]
        public string Results { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("address1")]
        public string Address1 { get; set; }

        [JsonProperty("address2")]
        public string Address2 { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("zip")]
        public string Zip { get; set; }

        [JsonProperty("longitude")]
        public string Longitude { get; set; }

        [JsonProperty("latitude")]
        public string Latitude { get; set; }

        [JsonProperty("distance")]
        public string Distance { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiTransactionSetting
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Both are parameter names for the transaction request, not values.
        /// </summary>
        [JsonProperty("transactionsParameter")]
        public string TransactionsParameter { get; set; }

        [JsonProperty("osParameter")]
        public string OSParameter { get; set; }

        [JsonProperty("mapping")]
        public ResultApiMapping Mapping { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ResultApiMapping
    {
        /// <summary>
        /// Field names for reading the transaction answer, in the same way as the other mapping
        /// classes.
        /// </summary>
        [JsonProperty("transactionsInvalid")]
        public string TransactionsInvalid { get; set; }

        [JsonProperty("transactionsValid")]
        public string TransactionsValid { get; set; }

        [JsonProperty("transactionsSaved")]
        public string TransactionsSaved { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("duplicates")]
        public string Duplicates { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiMedNotesSetting
    {
        [JsonProperty("jsMapping")]
        public MedNotesJsMapping JsMapping { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class MedNotesJsMapping
    {
        [JsonProperty("manifest")]
        public MedNotesManifest Manifest { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class MedNotesManifest
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiLogSetting
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiUserSetting
    {
        /// <summary>
        /// UserDetails uses this Url as its default endpoint, passed through WebApplication.GetUrl
        /// so that a relative path gains the site host.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("userIdValueMap")]
        public string UserIdValueMap { get; set; }

        [JsonProperty("userGuidValueMap")]
        public string UserGuidValueMap { get; set; }

        [JsonProperty("notificationToken")]
        public string NotificationToken { get; set; }

        [JsonProperty("notificationPlatform")]
        public string NotificationPlatform { get; set; }

        [JsonProperty("transactions")]
        public string Transactions { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class ApiValidationSetting
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Events dispatched to the page; a memory warning is dispatched only when enabled.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class EventSettings
    {
        [JsonProperty("memoryWarningEvent")]
        public string MemoryWarningEvent { get; set; }

        /// <summary>
        /// Defaults to false when the key is absent.
        /// </summary>
        [JsonProperty("memoryWarningEnabled")]
        public bool MemoryWarningEnabled { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class CookieSettings
    {
        /// <summary>
        /// Like the other settings classes, these hold cookie names. BaseApi uses UserSession to
        /// match session cookies by name.
        /// </summary>
        [JsonProperty("applicationSource")]
        public string ApplicationSource { get; set; }

        [JsonProperty("applicationServerVersion")]
        public string ApplicationServerVersion { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("userPassword")]
        public string UserPassword { get; set; }

        [JsonProperty("userSession")]
        public string UserSession { get; set; }

        [JsonProperty("userRefresh")]
        public string UserRefresh { get; set; }

        [JsonProperty("disableAdvertising")]
        public string DisableAdvertising { get; set; }

        [JsonProperty("hadLoggedin")]
        public string HadLoggedin { get; set; }
    }

    /// <summary>
    /// Site paths that open in the browser, and outside pages that open in the app.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class NavigationSettings
    {
        /// <summary>
        /// Each entry is a plain string. WebApplication's display checks match URLs by substring
        /// against path lists of the same names taken from ConfigurationManager.
        /// </summary>
        [JsonProperty("browserOnlyPaths")]
        public List<string> BrowserOnlyPaths { get; set; }

        [JsonProperty("whiteList")]
        public List<string> WhiteList { get; set; }
    }
}
