// Stand-in for Android.Webkit: a WebView that renders nothing but records what it loads (url,
// data, history, javascript: calls) and calls its clients as a load finishes or fails offline,
// and a real cookie store (domain match, expiry, removal, kept in a file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Newtonsoft.Json;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8 }

    public enum CacheModes { Default = -1, NoCache = 2 }

    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }

    public interface IWebResourceRequest
    {
        Net.Uri Url { get; }
    }

    class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url) { Url = Net.Uri.Parse(url); }
        public Net.Uri Url { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        /// <summary>
        /// The encoding argument is dropped in this stub, while Android's WebResourceResponse keeps
        /// it as its encoding.
        /// </summary>
        public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Data = data; }
        public string MimeType { get; }
        public Stream Data { get; }
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        public static string GetFileExtensionFromUrl(string url)
        {
            var path = url.Split('?', '#')[0];
            var dot = path.LastIndexOf('.');
            return dot < 0 || dot < path.LastIndexOf('/') ? "" : path.Substring(dot + 1).ToLowerInvariant();
        }
        /// <summary>
        /// Any extension outside these five gives application/octet-stream in this stub, while
        /// Android's MimeTypeMap gives null for an extension it has no type for.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension)
            => extension switch { "css" => "text/css", "js" => "application/javascript", "png" => "image/png", "jpg" => "image/jpeg", "html" => "text/html", _ => "application/octet-stream" };
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public CacheModes CacheMode { get; set; }
        public void SetAppCachePath(string path) { }
        public void SetAppCacheEnabled(bool flag) { }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public WebViewClient() { }
        public WebViewClient(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) => null;
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
    }

    public class WebView : ViewGroup
    {
        readonly List<(string Url, string Data)> _history = new List<(string, string)>();
        int _index = -1;
        WebViewClient _client = new WebViewClient();
        WebChromeClient _chrome = new WebChromeClient();
        readonly Dictionary<string, Java.Lang.Object> _interfaces = new Dictionary<string, Java.Lang.Object>();

        public WebView(Context context) : base(context) { }
        public WebView(IntPtr handle, JniHandleOwnership transfer) : base(null) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url => _index >= 0 ? _history[_index].Url : null;
        public string Data => _index >= 0 ? _history[_index].Data : null;
        public string Title { get; private set; }
        public List<string> JavascriptCalls { get; } = new List<string>();
        public bool IsDestroyed { get; private set; }

        public void SetWebViewClient(WebViewClient client) => _client = client;
        public void SetWebChromeClient(WebChromeClient client) => _chrome = client;
        public virtual void AddJavascriptInterface(Java.Lang.Object obj, string name) => _interfaces[name] = obj;
        public void RemoveJavascriptInterface(string name) => _interfaces.Remove(name);
        public void SetInitialScale(int scale) { }
        public virtual void Destroy() => IsDestroyed = true;

        public void LoadUrl(string url)
        {
            // Android runs a javascript: url as script in the current page. This stub only records
            // the text after the prefix in JavascriptCalls and prints it, and history is left
            // unchanged.
            if (url.StartsWith("javascript:"))
            {
                JavascriptCalls.Add(url.Substring("javascript:".Length));
                Phone.Say("[page] " + url);
                return;
            }
            Navigate(url, null);
        }

        /// <summary>
        /// The mime type, encoding and historyUrl are ignored here, and the history entry is
        /// baseUrl with the data. Android uses historyUrl as the history entry.
        /// </summary>
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Navigate(baseUrl, data);

        public void Reload() { if (_index >= 0) Load(_history[_index].Url, _history[_index].Data); }
        public bool CanGoBack() => _index > 0;
        public bool CanGoForward() => _index < _history.Count - 1;
        public void GoBack() { if (CanGoBack()) { _index--; Load(Url, Data); } }
        public void GoForward() { if (CanGoForward()) { _index++; Load(Url, Data); } }

        public void ClearHistory()
        {
            if (_index < 0) return;
            var current = _history[_index];
            _history.Clear();
            _history.Add(current);
            _index = 0;
        }

        /// <summary>A tap on a link in the page: the client may take it, else the view loads it.</summary>
        public void ClickLink(string url)
        {
            if (!_client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) LoadUrl(url);
        }

        /// <summary>The page calling a method of an interface it was given, as in name.Method(arg).</summary>
        public void CallInterface(string name, string method, string argument = null)
        {
            var target = _interfaces[name];
            var info = target.GetType().GetMethods().First(m => m.Name == method && m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null);
            // A page that passes nothing (undefined or null) gives the method null.
            info.Invoke(target, info.GetParameters().Length == 0 ? null : new object[] { argument == null ? null : new Java.Lang.String(argument) });
        }

        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces => _interfaces;

        /// <summary>
        /// The Set-Cookie value a page's response carries, by the page's url. The view fetches
        /// nothing, so whoever plays the site's part (the launcher's sign-in) puts them here.
        /// </summary>
        public static Dictionary<string, string> ResponseCookies { get; } = new Dictionary<string, string>();

        public Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new Print.PageAdapter(Url);

        void Navigate(string url, string data)
        {
            if (_index < _history.Count - 1) _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add((url, data));
            _index = _history.Count - 1;
            Load(url, data);
        }

        void Load(string url, string data)
        {
            Phone.Post(() =>
            {
                if (IsDestroyed || url != Url) return;
                // The response the client returns is discarded here. Android would serve the page
                // from a non-null response.
                _client.ShouldInterceptRequest(this, new WebResourceRequest(url));
                var offline = Xamarin.Essentials.Connectivity.NetworkAccess != Xamarin.Essentials.NetworkAccess.Internet;
                if (data == null && offline && url.StartsWith("http"))
                {
                    _client.OnReceivedError(this, ClientError.HostLookup, "net::ERR_INTERNET_DISCONNECTED", url);
                    return;
                }
                if (data == null && ResponseCookies.TryGetValue(url, out var setCookie)) CookieManager.Instance.SetCookie(url, setCookie);
                Title = data == null && url.StartsWith("file:///android_asset/") ? AssetTitle(url) : url;
                _chrome.OnProgressChanged(this, 100);
                _client.OnPageFinished(this, url);
            }, 10);
        }

        static string AssetTitle(string url)
        {
            var path = System.IO.Path.Combine(Phone.AppFolder, "Assets", url.Substring("file:///android_asset/".Length));
            var html = File.Exists(path) ? File.ReadAllText(path) : "";
            var start = html.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
            var end = html.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
            return start >= 0 && end > start ? html.Substring(start + 7, end - start - 7) : url;
        }
    }

    public class WebStorage : Java.Lang.Object
    {
        public static WebStorage Instance { get; } = new WebStorage();
        /// <summary>
        /// This stub deletes nothing, unlike Android, which clears all web storage.
        /// </summary>
        public void DeleteAllData() { }
    }

    /// <summary>The device's cookie store, kept in cookies.json in the app's personal folder at each change.</summary>
    public class CookieManager : Java.Lang.Object
    {
        class StoredCookie
        {
            public string Name, Value, Domain, Path;
            public DateTime? Expires;
            public bool Secure;
        }

        static CookieManager _instance;
        List<StoredCookie> _cookies;

        public static CookieManager Instance => _instance ??= new CookieManager();

        static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "cookies.json");

        CookieManager()
        {
            try { _cookies = File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<StoredCookie>>(File.ReadAllText(FilePath)) : null; }
            catch (Exception) { }
            _cookies ??= new List<StoredCookie>();
        }

        public bool AcceptCookie { get; private set; }
        public void SetAcceptCookie(bool accept) => AcceptCookie = accept;
        /// <summary>
        /// Ignored in this stub. Android sets whether this view accepts third-party cookies.
        /// </summary>
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }

        static string HostOf(string url)
            => url.Contains("://") ? url.Substring(url.IndexOf("://") + 3).Split('/', '?', ':')[0].ToLowerInvariant() : url.Split('/')[0].ToLowerInvariant();

        static bool Matches(string domain, string host)
        {
            domain = domain.TrimStart('.');
            host = host.TrimStart('.');
            return host == domain || host.EndsWith("." + domain);
        }

        /// <summary>Stores a Set-Cookie value for the url; one that has expired removes the cookie.</summary>
        public void SetCookie(string url, string value)
        {
            var parts = value.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0) return;
            var nameValue = parts[0].Split(new[] { '=' }, 2);
            // As in the platform's store, a cookie with no '=' has an empty name and that text as its value.
            var cookie = new StoredCookie { Name = nameValue.Length > 1 ? nameValue[0].Trim() : "", Value = nameValue[nameValue.Length - 1].Trim(), Domain = HostOf(url), Path = "/" };
            foreach (var attribute in parts.Skip(1))
            {
                var kv = attribute.Split(new[] { '=' }, 2);
                var key = kv[0].Trim().ToLowerInvariant();
                var val = kv.Length > 1 ? kv[1].Trim() : "";
                if (key == "domain") cookie.Domain = val.ToLowerInvariant();
                else if (key == "path") cookie.Path = val;
                else if (key == "secure") cookie.Secure = true;
                else if (key == "expires" && DateTime.TryParse(val.Replace(" UTC", " GMT"), System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expires))
                    cookie.Expires = expires;
            }
            lock (_cookies)
            {
                _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain.TrimStart('.') == cookie.Domain.TrimStart('.') && c.Path == cookie.Path);
                if (cookie.Expires == null || cookie.Expires > DateTime.UtcNow) _cookies.Add(cookie);
            }
            Flush();
        }

        /// <summary>"a=1; b=2" (a nameless cookie gives its value alone) for the cookies whose domain matches the url's host, or null.</summary>
        public string GetCookie(string url)
        {
            var host = HostOf(url);
            lock (_cookies)
            {
                // Only expiry and domain are checked here. The cookie's path and Secure flag play
                // no part, unlike Android, which leaves out cookies whose path does not match the
                // url or that need https.
                var matching = _cookies.Where(c => (c.Expires == null || c.Expires > DateTime.UtcNow) && Matches(c.Domain, host)).ToList();
                return matching.Count == 0 ? null : string.Join("; ", matching.Select(c => c.Name.Length == 0 ? c.Value : c.Name + "=" + c.Value));
            }
        }

        public void RemoveExpiredCookie()
        {
            lock (_cookies) _cookies.RemoveAll(c => c.Expires != null && c.Expires <= DateTime.UtcNow);
            Flush();
        }

        /// <summary>
        /// The callback is never called in this stub. Android reports the outcome through it.
        /// </summary>
        public void RemoveAllCookies(IValueCallback callback)
        {
            lock (_cookies) _cookies.Clear();
            Flush();
        }

        public void Flush()
        {
            lock (_cookies) File.WriteAllText(FilePath, JsonConvert.SerializeObject(_cookies));
        }
    }
}
