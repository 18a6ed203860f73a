/*
 * Runs a web sign-in through the platform web authenticator and announces the result through an
 * event. Callers reach the single instance via Current and subscribe to AccessResolved before
 * awaiting Authenticate. That method opens the browser flow with a fixed app callback address,
 * URL-decodes the returned access token and raises the event with it. An empty token or a user
 * cancellation only writes a log line.
 */
using System;
using EltaTo.Managers;
using Xamarin.Essentials;
using System.Threading.Tasks;

namespace EltaTo.Managers
{
    public class AuthenticationManager
    {
        private static AuthenticationManager _authenticationManager = null;
        public static AuthenticationManager Current
        {
            get
            {
                // The instance is built on first access of Current; the private constructor makes
                // this the only way to obtain one.
                return _authenticationManager ?? (_authenticationManager = new AuthenticationManager());
            }
        }

        private AuthenticationManager() { }

        public event EventHandler<AccessResolvedEventArgs> AccessResolved;

        public async Task Authenticate(Uri url)
        {
            // Only TaskCanceledException, which signals a dismissed dialog, is caught here; any
            // other failure propagates to the task the caller awaits.
            try
            {
                var callbackUri = new Uri("medapp://www.medsite.example/account/authorize");
                var authenticate = await WebAuthenticator.AuthenticateAsync(new WebAuthenticatorOptions
                {
                    Url = url,
                    CallbackUrl = callbackUri,
                    PrefersEphemeralWebBrowserSession = false
                });

                if (!string.IsNullOrEmpty(authenticate.AccessToken))
                {
                    // The decoded token value is handed to subscribers as AccessUrl.
                    var authUrl = System.Net.WebUtility.UrlDecode(authenticate.AccessToken);
                    var accessArgs = new AccessResolvedEventArgs
                    {
                        AccessUrl = authUrl
                    };

                    LogManager.Current.Log("Authentication dialog returned access token.");

                    OnAccessResolved(accessArgs);
                }
                else
                    LogManager.Current.Log("Authentication dialog returned no access token.");
            }
            catch (TaskCanceledException)
            {
                // User canceled. Do not treat like a problem.
                LogManager.Current.Log("Authentication dialog canceled.");
            }
        }

        public void OnAccessResolved(AccessResolvedEventArgs e)
        {
            // This does nothing when no handler has subscribed.
            AccessResolved?.Invoke(this, e);
        }
    }

    /// <summary>
    /// event args that can be inherited and passed to the onaccessresolved event
    /// </summary>
    public class AccessResolvedEventArgs : EventArgs
    {
        public string AccessUrl { get; set; }
    }
}
