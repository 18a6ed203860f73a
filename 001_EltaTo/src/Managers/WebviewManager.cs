/*
 * Turns a JSON manifest of fetched web resources into one self-contained HTML page, and builds
 * signed validation URLs. InjectScripts picks the HTML item. For each CSS or JavaScript item it
 * calls InjectContent, which places that item's content inline just before the tag that references
 * it. CSS first passes through CssReplaceRelativeUrls, so relative url() references resolve
 * against the stylesheet's own folder. GetValidationUrl and IsValidationUrl both depend on the
 * configured validation API URL.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using EltaTo.Helpers;
using EltaTo.Extensions;
using EltaTo.Models;

namespace EltaTo.Managers
{
    public static class WebviewManager
    {
        public enum FunctionName { Description, Manifest, MednotesPrint };

        public static List<ManifestItem> GetManifest(string json)
        {
            return JsonConvert.DeserializeObject<List<ManifestItem>>(json);
        }

        public static ManifestItem InjectScripts(List<ManifestItem> manifest)
        {
            // Uses the last manifest entry, or, if that is not HTML, the first entry whose content
            // type contains text/html. The manifest must hold at least one item.
            ManifestItem baseItem = manifest[manifest.Count - 1];
            if (!baseItem.ContentType.Contains("text/html"))
            {
                baseItem = manifest.Find(item => item.ContentType.Contains("text/html"));
            }
            // Returns null when no HTML item exists or its data is empty.
            if (baseItem == null || baseItem.Data.IsEmpty())
            {
                return null;
            }
            string html = baseItem.Data;

            // Loop through all css can javascript files to inject
            var scriptFiles = manifest.FindAll(scriptItem => scriptItem.ContentType == "text/css" || scriptItem.ContentType.Contains("javascript"));
            foreach (var scriptFile in scriptFiles)
            {
                if (scriptFile.ContentType == "text/css" || scriptFile.ContentType.EndsWith("css")) // Scripts on iOS and Android both need to fix relative urls in CSS
                {
                    var fileLastIndex = scriptFile.AbsoluteUrl.LastIndexOf('/');
                    var basePath = (fileLastIndex > 0) ? scriptFile.AbsoluteUrl.Substring(0, fileLastIndex) + "/" : "/";
                    var css = CssReplaceRelativeUrls(scriptFile.Data, basePath);
                    // The tag is located by the item's Url as written in the page, not by its
                    // AbsoluteUrl.
                    html = InjectContent(html, scriptFile.Url, "href", "<style type='text/css'>" + css + "</style>");
                }
                else
                {
                    html = InjectContent(html, scriptFile.Url, "src", "<script type='text/javascript'>" + scriptFile.Data + "</script>");
                }
            }

            return new ManifestItem()
            {
                ContentType = baseItem.ContentType,
                Data = html,
                Url = baseItem.Url
            };
        }

        /// <summary>
        /// Finds the first occurrence of url and the nearest attribute name and "&lt;" before it.
        /// The attribute is renamed with a data- prefix so the tag no longer points at the file,
        /// and content is inserted before the tag. The prefix goes in first: the "&lt;" lies
        /// earlier in the text, so its index is not shifted. Example: &lt;link href="a.css"&gt;
        /// becomes &lt;style&gt;…&lt;/style&gt;&lt;link data-href="a.css"&gt;. If url or the
        /// attribute name is not found, html is returned unchanged.
        /// </summary>
        public static string InjectContent(string html, string url, string sourceProperty, string content)
        {
            var index = html.IndexOf(url);
            if (index > 0)
            {
                var chunk = html.Substring(0, index);
                var sourceIndex = chunk.LastIndexOf(sourceProperty);
                if (sourceIndex > 0)
                {
                    var tagIndex = chunk.LastIndexOf("<");
                    html = html.Insert(sourceIndex, "data-");
                    html = html.Insert(tagIndex, content);
                }
            }

            return html;
        }

        /// <summary>
        /// Matches url( and an optional quote when the value does not start with http:/, https:/,
        /// /, // or data:, then appends basePath after the match. Example with basePath /a/:
        /// url('img/x.png') becomes url('/a/img/x.png'), while url(/x.png) is left unchanged.
        /// </summary>
        public static string CssReplaceRelativeUrls(string css, string basePath)
        {
            var endPattern = @"((?:https?:)?/)";
            var dataUri = @"(?:data\:?:)";
            var validProtocal = @"\s*(['""]?((" + endPattern + @")|(" + dataUri + @")))";
            var replacePrefixPattern = @"url\((?!" + validProtocal + @")\s*(['""])?";
            var outgoingRegex = new Regex(replacePrefixPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);

            return outgoingRegex.Replace(css, m => m.Value + basePath);
        }

        /// <summary>
        /// The UTC time (yyyyMMddHHmm) and the API key from Constants are part of the hashed string
        /// but are not sent. Only queryBase and the hash go into the URL. userid is empty when the
        /// user has no id, and os is sent as its integer value.
        /// </summary>
        public static string GetValidationUrl(string redirectUrl, string userGuid, List<string> validationServices, TransactionReceipt.OSType os, Func<string, string> hashFunction)
        {
            string userId = Settings.Current.UserId.HasValue ? Settings.Current.UserId.ToString() : "";
            string queryBase = string.Format("services={0}&userguid={1}&userid={2}&{3}={4}&os={5}",
                WebUtility.UrlEncode(string.Join(",", validationServices)),
                WebUtility.UrlEncode(userGuid),
                userId,
                "nexturl",
                WebUtility.UrlEncode(redirectUrl),
                (int)os);
            string datetime = DateTime.Now.ToUniversalTime().ToEnFormattedString("yyyyMMddHHmm");
            string validation = queryBase + "&time=" + datetime + "&key=" + Constants.GetGalmerexApiKey();
            string hash = hashFunction(validation);

            return WebApplication.GetUrl(ConfigurationManager.Current.Config.Api.Validation.Url + "?" + queryBase + "&hash=" + hash);
        }

        /// <summary>
        /// A plain substring test, so the validation URL may appear anywhere in url.
        /// </summary>
        public static bool IsValidationUrl(string url)
        {
            return url.Contains(ConfigurationManager.Current.Config.Api.Validation.Url);
        }
    }
}
