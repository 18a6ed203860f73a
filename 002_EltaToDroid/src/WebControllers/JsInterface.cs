/*
 * Exposes methods that page JavaScript calls through the WebView bridge and forwards them to the
 * hosting WebActivity or to the GalmerexWebView. It holds the view and the view's context, which
 * it casts to WebActivity. UI work is posted with RunOnUiThread because Android delivers bridge
 * calls on a background thread. For printing, SetMednotesManifest takes a Base64 JSON manifest of
 * page media, clears earlier cache files and writes the non-script media plus the rewritten HTML
 * into the cache directory, under names built by CachePathForRequest.
 */
using EltaTo.Analytics;
using EltaTo.Managers;
using EltaTo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Webkit;
using Java.Interop;
using EltaTo.Extensions;
using Java.Lang;
using EltaTo.Droid.Managers;
using Java.IO;

namespace EltaTo.Droid.WebControllers
{
    public class JsInterface : Java.Lang.Object
    {
        public JsInterface(GalmerexWebView webView)
        {
            _context = webView.Context;
            _webView = webView;
        }

        Context _context;
        GalmerexWebView _webView;

        /// <summary>
        /// Drops the view and the context, so bridge calls that check them stop doing anything, and
        /// then disposes the Java peer.
        /// </summary>
        public void Destroy()
        {
            _context = null;
            _webView = null;
            Dispose(true);
        }

        /// <summary>
        /// Retry button on the offline page. It reloads the URL that failed, or the activity's
        /// current Url when the failed one is a validation URL, and it closes the activity when no
        /// URL is left.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void Retry()
        {
            if (_webView != null)
            {
                WebActivity webActivity = (WebActivity)_context;
                if(webActivity != null)
                {
                    var returnUrl = webActivity?.FailedUrl;
                    if (WebviewManager.IsValidationUrl(webActivity?.FailedUrl))
                    {
                        returnUrl = webActivity?.Url;
                    }
                    webActivity?.RunOnUiThread(() =>
                    {
                        if(returnUrl.IsEmpty())
                        {
                            webActivity?.CloseActivity();
                        }
                        else
                        {
                            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Load_Offline_Ignore));
                            webActivity?.SetUrl(returnUrl);
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Opens the problem-report flow on the UI thread; unlike most of the other methods, it
        /// does not check _webView.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void Report()
        {
            WebActivity webActivity = (WebActivity)_context;
            if (webActivity != null)
            {
                webActivity?.RunOnUiThread(() =>
                {
                    FeedbackManager.ReportProblem(webActivity);
                });
            }
        }
        /// <summary>
        /// Opens the failed URL in an external browser, using the same validation-URL swap as
        /// Retry, and falls back to the site root from WebApplication.GetUrl when no URL is left.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void LaunchExternal()
        {
            if (_webView != null)
            {
                WebActivity webActivity = (WebActivity)_context;
                if (webActivity != null)
                {
                    var returnUrl = webActivity?.FailedUrl;
                    if (WebviewManager.IsValidationUrl(webActivity?.FailedUrl))
                    {
                        returnUrl = webActivity?.Url;
                    }
                    if (returnUrl.IsEmpty())
                    {
                        returnUrl = WebApplication.GetUrl("/");
                    }
                    webActivity?.RunOnUiThread(() =>
                    {
                        webActivity?.LaunchBrowser(returnUrl);
                    });
                }
            }
        }
        /// <summary>
        /// Null or empty input is ignored, so the previous description is kept.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void SetDescription(Java.Lang.String message)
        {
            string description = (message?.ToString()) ?? "";
            if (!description.IsEmpty() && _webView != null)
            {
                _webView.PageDescription = description;
            }
        }
        /// <summary>
        /// Calls the activity directly on the bridge thread instead of posting to the UI thread;
        /// null input becomes an empty string.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void SendLog(Java.Lang.String message)
        {
            WebActivity webActivity = (WebActivity)_context;
            if (webActivity == null) return;

            string serverMessage = (message?.ToString()) ?? "";
            webActivity.SendLog(serverMessage);
        }
        /// <summary>
        /// Passes the URL to show after printing to WebActivity.PrintBack on the UI thread; null
        /// input becomes an empty string.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void PrintPage(Java.Lang.String returnUrl)
        {
            string postPrintUrl = (returnUrl?.ToString()) ?? "";
            WebActivity webActivity = (WebActivity)_context;
            webActivity?.RunOnUiThread(() =>
            {
                webActivity?.PrintBack(postPrintUrl);
            });
        }

        /// <summary>
        /// Absolute URLs are kept only when WebApplication's site check accepts them. Input without
        /// "://" is treated as a site-relative path and made absolute with GetUrl. Rejected or
        /// empty input keeps the previous share URL.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public void SetShareUrl(Java.Lang.String url)
        {
            string shareUrl = (url?.ToString()) ?? "";
            if (_webView == null || shareUrl.IsEmpty()) return;
            if(shareUrl.Contains("://"))
            {
                if (!WebApplication.UrlIsDrugsCom(shareUrl)) return;
            }
            else
            {
                shareUrl = WebApplication.GetUrl(shareUrl);
            }
            _webView.ShareUrl = shareUrl;
        }

        #region MedNotes

        /// <summary>
        /// Sets the mednotes manifest. This string is a Base64 encoded json manifest of all media
        /// used on the html page.  We will save all media to file and doctor the html to
        /// point to those local files.  This will allow a printable version that does
        /// not have to download any additional media.
        /// </summary>
        /// <param name="jManifest">J manifest.</param>
        [Export]
        [JavascriptInterface]
        public async void SetMednotesManifest(Java.Lang.String jManifest)
        {
            string data = jManifest?.ToString();
            if (!data.IsEmpty())
            {
                List<ManifestItem> manifest = WebviewManager.GetManifest(data);
                if (manifest != null && manifest.Count > 0 && _context != null)
                {
                    // InjectScripts returns the HTML entry to save; if that entry lacks data or a
                    // URL, nothing is written and earlier cache files stay in place.
                    ManifestItem htmlItem = WebviewManager.InjectScripts(manifest);
                    if (htmlItem == null || htmlItem.Data.IsEmpty() || htmlItem.Url.IsEmpty())
                    {
                        return;
                    }
                    // Files from any earlier manifest are deleted before writing, so the cache
                    // holds only this page's media.
                    var cachePath = _context.CacheDir;
                    //clear previously cached files
                    await ClearCachedFiles(cachePath);
                    //copy the manifest... we will be removing items so need to make it editable
                    List<ManifestItem> removedScripts = manifest.FindAll(delegate (ManifestItem scriptItem)
                    {
                        // Keeps entries whose content type mentions none of HTML, CSS or
                        // JavaScript; the HTML entry from InjectScripts is then added back on its
                        // own.
                        return !scriptItem.ContentType.Contains("text/html") &&
                        !scriptItem.ContentType.Contains("text/css") &&
                        !scriptItem.ContentType.Contains("javascript");
                    });
                    removedScripts.Add(htmlItem);

                    if (_webView != null)
                    {
                        // Set before writing starts, so it stays true even if a write then fails.
                        _webView.HasSavedManifest = true;
                    }
                    try
                    {
                        foreach (var item in removedScripts)
                        {
                            // Entries without a URL have no cache name to look them up by, so they
                            // are skipped.
                            if (!item.Url.IsEmpty())
                            {
                                // The file name depends only on the URL. Types mentioning text,
                                // xml or json are written as the string as given, and all other
                                // types are decoded from Base64 into bytes first.
                                string cacheFilename = CachePathForRequest(item.Url, cachePath);
                                //write the file to local storage we will intercept the resource request later and redirect to the proper filepath
                                if (item.ContentType.Contains("text") || item.ContentType.Contains("xml") || item.ContentType.Contains("json"))
                                {
                                    using (FileStream stream = new FileStream(cacheFilename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                                    using (StreamWriter writer = new StreamWriter(stream))
                                    {
                                        await writer.WriteAsync(item.Data);
                                    }
                                }
                                else
                                {
                                    // Invalid Base64 throws a FormatException, which is handled by
                                    // the catch below.
                                    byte[] buffer = System.Convert.FromBase64String(item.Data);
                                    using (FileStream stream = new FileStream(cacheFilename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                                    {
                                        await stream.WriteAsync(buffer, 0, buffer.Length);
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        AnalyticsManager.TrackAppException(ex, false);
                        // Any failure removes every cached file, so no partial set of page media
                        // is left behind.
                        await ClearCachedFiles(cachePath);
                    }
                }
            }
        }

        #endregion

        public static string CachePathForRequest(string path, Context context)
        {
            return CachePathForRequest(path, context.CacheDir);
        }

        public static string CachePathForRequest(string path, Java.IO.File cachePath)
        {
            if (!cachePath.Exists())
            {
                cachePath.Mkdir();
            }
            int startIndex = path.IndexOf("//");
            if (startIndex > 0)
            {
                startIndex += 2;
            }
            else if (startIndex < 0)
            {
                startIndex = 0;
            }
            path = path.Substring(startIndex);
            return System.IO.Path.Combine(cachePath.AbsolutePath, $"com.drugs.app.{path.GetHashCode()}");
        }

        /// <summary>
        /// Deletes only files whose names contain the app's cache prefix, so other files in the
        /// cache directory are kept; a failed delete is logged and the loop moves on to the next
        /// file.
        /// </summary>
        public static async Task ClearCachedFiles(Java.IO.File cachePath)
        {
            if (cachePath.Exists())
            {
                foreach (var file in await cachePath.ListFilesAsync())
                {
                    try
                    {
                        if (file.Name.Contains("com.drugs.app."))
                        {
                            file.Delete();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        LogManager.Current.Log(($"Failed to remove {file.Name}. Error: {ex.Message}"), true);
                    }
                }
            }
        }
    }
}
