// Stand-in for Xamarin.Essentials: only the platform members EltaTo calls. The package's own
// non-phone build throws for each of them, so this replaces it off the phone.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        static NetworkAccess _access = NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>Internet unless the device is set offline, which raises ConnectivityChanged.</summary>
        public static NetworkAccess NetworkAccess
        {
            get => _access;
            set
            {
                if (_access == value) return;
                _access = value;
                ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value));
            }
        }
    }

    public enum AppTheme { Unspecified, Light, Dark }

    public static class AppInfo
    {
        public static string VersionString => "1.0";
        public static AppTheme RequestedTheme => AppTheme.Light;
    }

    public static class DeviceInfo
    {
        public static string Model => "Stand-in";
        public static string Platform => "Android";
        public static Version Version => new Version(13, 0);
    }

    public class ShareTextRequest
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        /// <summary>Share requests made, newest last; nothing is sent anywhere.</summary>
        public static List<ShareTextRequest> Requests { get; } = new List<ShareTextRequest>();

        public static Task RequestAsync(ShareTextRequest request)
        {
            Requests.Add(request);
            Console.WriteLine($"[share] {request.Title} {request.Uri}");
            return Task.CompletedTask;
        }
    }

    public class WebAuthenticatorOptions
    {
        public Uri Url { get; set; }
        public Uri CallbackUrl { get; set; }
        public bool PrefersEphemeralWebBrowserSession { get; set; }
    }

    public class WebAuthenticatorResult
    {
        public string AccessToken { get; set; }
    }

    /// <summary>A sign-in stand-in: the user cancels unless a test or the launcher's user sets the result.</summary>
    public static class WebAuthenticator
    {
        public static WebAuthenticatorResult Result { get; set; }
        public static WebAuthenticatorOptions LastOptions { get; private set; }

        public static Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options)
        {
            LastOptions = options;
            if (Result == null) throw new TaskCanceledException();
            return Task.FromResult(Result);
        }
    }
}
