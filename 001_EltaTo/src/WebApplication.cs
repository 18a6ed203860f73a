/*
 * WebApplication is a Json.NET model of one app entry (id, label, icons and two ordering numbers)
 * that also carries static URL helpers. GetUrl turns a relative path into an absolute https
 * address on the site host and returns anything else unchanged; the WebApi classes use it for
 * their endpoints. The other statics classify URLs: whether they belong to the site host, point
 * into the mednotes area, should open in the app or in the browser, or start sign-in.
 * GetRedirectUrl extracts the decoded nexturl value from a query, which lets UrlIsMednotes test
 * both an address and its redirect target.
 */
using EltaTo.Extensions;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace EltaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class WebApplication
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("url")]
        public string SubUrl { get; set; }

        [JsonProperty("remoteIcon")]
        public string RemoteIcon { get; set; }

        [JsonProperty("isNew")]
        public bool IsNew { get; set; }

        [JsonProperty("localIcon")]
        public string SubIcon { get; set; }

        [JsonProperty("ordinalConsumer")]
        public int OrdinalConsumer { get; set; }

        [JsonProperty("ordinalProfessional")]
        public int OrdinalProfessional { get; set; }

        /// <summary>
        /// Computed from SubUrl on every read and not serialized, since it has no JsonProperty.
        /// </summary>
        public string Url { get { return GetUrl(SubUrl); } }

        /// <summary>
        /// Appends the extension to the local icon name, so "search" gives "search.png".
        /// </summary>
        public string Icon { get { return SubIcon + ".png"; } }

        /// <summary>
        /// Collapses every run of whitespace, including line breaks, into one space, so "Pill\n
        /// Finder" becomes "Pill Finder".
        /// </summary>
        public string CleanLabel { get { return Regex.Replace(Label, @"\s+", " "); } }

        public static string GetUrl(string subUrl)
        {
            // Only a well-formed relative string is prefixed: "/api/x" becomes the https site
            // address followed by "/api/x". An absolute URL, null, or a string that is not well
            // formed comes back unchanged.
            if (Uri.IsWellFormedUriString(subUrl, UriKind.Relative))
                return "https://" + "www" + ".medref.example" + subUrl;
            return subUrl;
        }

        public static bool UrlIsMednotes(string url)
        {
            var redirectUrl = GetRedirectUrl(url);
            // Testing both the URL and its nexturl target means a login page whose nexturl points
            // at a mednotes page also counts as one.
            var urlVariants = new[] { url, redirectUrl };
            try
            {
                foreach (var uv in urlVariants)
                {
                    if (!uv.IsEmpty() && uv.Contains("/"))
                    {
                        var lastIndex = uv.LastIndexOf('/');
                        // A URL counts as a page when nothing after its last '/' contains a '.',
                        // or when it contains ".php" anywhere. "/mednotes/list" passes this test
                        // and "/mednotes/app.js" does not.
                        var isRoot = uv.IndexOf('.', lastIndex) < 0 || uv.Contains(".php");
                        var isMn = UrlIsDrugsCom(uv) && uv.Contains("/mednotes/") && !uv.Contains("/account/login") && isRoot;
                        if (isMn) return isMn;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        public static bool UrlIsDrugsCom(string url)
        {
            if (url.IsEmpty()) return false;
            // With a scheme, only the parsed host is checked. Without one, the text before the
            // first '/' stands in for the host, so "host/path" is reduced to "host".
            if (url.Contains("://"))
                return new Uri(url).Host.Contains("medref.example");
            if (url.Contains("/"))
                url = url.Substring(0, url.IndexOf("/"));
            return url.Contains("medref.example");
        }

        public static bool UrlDisplayInApp(string url)
        {
            // A match means some list entry appears anywhere in the URL. An empty URL returns
            // false.
            if (!url.IsEmpty())
                foreach (var urlPart in Managers.ConfigurationManager.WhiteListPaths)
                    if (url.Contains(urlPart))
                        return true;
            return false;
        }
        public static bool UrlDisplayInBrowser(string url)
        {
            // The same substring test as UrlDisplayInApp, run against the browser-only list.
            if (!url.IsEmpty())
                foreach (var urlPart in Managers.ConfigurationManager.BrowserOnlyPaths)
                    if (url.Contains(urlPart))
                        return true;
            return false;
        }

        public static bool UrlIsAuthenticationProvider(string url)
        {
            if (url.IsEmpty()) return false;
            // Both checks are made on the lowercased URL. The authorize-response exclusion is
            // needed because that path also contains "/account/authorize".
            return UrlIsDrugsCom(url) && url.ToLower().Contains("/account/authorize")
                                      && !url.ToLower().Contains("/account/authorize-response");
        }

        public static string GetSearchPageUrl(string searchString)
        {
            // Trims and then form-encodes the text, so "  aspirin 81 " becomes "aspirin+81", which
            // is appended after the configured parameter name and "=".
            searchString = WebUtility.UrlEncode(searchString.Trim());
            var searchUrl = Managers.ConfigurationManager.Current.Config.Api.SearchWeb;
            return GetUrl(searchUrl.Url + "?" + searchUrl.Parameter + "=" + searchString);
        }

        public static string GetRedirectUrl(string url)
        {
            if (!url.IsEmpty())
            {
                // The search for "nexturl" is case-sensitive, while the key comparison below
                // ignores case.
                var nextUrlIndex = url.IndexOf("nexturl");
                if (nextUrlIndex >= 0)
                {
                    // Splits the tail from "nexturl" on into key/value pairs; a key without "="
                    // maps to an empty value. A repeated key keeps its first value.
                    var queryStrings = Regex.Matches(url.Substring(nextUrlIndex), @"([^?=&]+)(=([^&]*))?").Cast<Match>()
                        .GroupBy(x => x.Groups[1].Value).ToDictionary(x => x.Key, x => x.First().Groups[3].Value);
                    // For a tail of "nexturl=%2Fmednotes%2F&x=1", the pairs are
                    // nexturl→"%2Fmednotes%2F" and x→"1", and the result is "/mednotes/". With no
                    // nexturl key the method returns an empty string.
                    foreach (var kvp in queryStrings)
                        if (kvp.Key.Equals("nexturl", StringComparison.CurrentCultureIgnoreCase))
                            return WebUtility.UrlDecode(kvp.Value);
                }
            }
            return string.Empty;
        }
    }
}
