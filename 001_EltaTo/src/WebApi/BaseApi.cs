/*
 * Shared HTTP layer for every web API call. One lazily created BaseApi holds a single HttpClient
 * with cookie handling on and a JSON Accept header. Each GET or POST adds a Cookie header built
 * from the content manager's site cookies, with the session cookie replaced by the last session
 * value the server set. After a successful response, any new session cookie in Set-Cookie is read
 * back into SessionHashCookie. Failures, non-success statuses and cancellations are swallowed:
 * POST then returns null and GET returns an empty string, which callers test before parsing.
 */
using EltaTo.Extensions;
using EltaTo.Managers;
using ModernHttpClient;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTo.WebApi
{
    public class BaseApi
    {
        /// <summary>
        /// Lazy creates the single instance on first access to Current. Its default mode makes that
        /// creation thread-safe.
        /// </summary>
        private static readonly Lazy<BaseApi> _instance = new Lazy<BaseApi>(() => new BaseApi());
        /// <summary>
        /// Created on first use by GetHttpClient and reused for every request, so the handler,
        /// headers and timeout are set up once.
        /// </summary>
        private HttpClient _httpClient;

        public static BaseApi Current
        {
            get { return _instance.Value; }
        }

        private void InitHandler(NativeMessageHandler handler)
        {
            handler.UseCookies = true;
        }

        private HttpClient GetHttpClient()
        {
            if (_httpClient == null)
            {
                var handler = new NativeMessageHandler();
                InitHandler(handler);
                _httpClient = new HttpClient(handler);
                AddHeaders(_httpClient);
            }
            return _httpClient;
        }
        /// <summary>
        /// Holds the session cookie as "name=value;" from the last Set-Cookie that carried it, or
        /// is empty after the server sent a deleted value. AddCookies sends it in place of the
        /// stored session cookie.
        /// </summary>
        public string SessionHashCookie { get; set; }

        private void AddHeaders(HttpClient client)
        {
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.Timeout = new TimeSpan(0, 1, 0, 0); //1 hours
        }

        private void AddCookies(HttpRequestMessage message)
        {
            var cookieBuilder = new StringBuilder();
            var sessionHashFound = false;
            // Only cookies whose domain contains the site's host name are sent. Each is written as
            // name=value; with no space, so cookies a=1 and b=2 give "a=1;b=2;".
            foreach (var cookie in Settings.Current.ContentManager.GetCookies())
            {
                if (cookie.Domain.IndexOf(".medref.example", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A held session value replaces the stored one. With a stored sess=old and
                    // SessionHashCookie "sess=new;", the header carries "sess=new;" and the old
                    // value is dropped.
                    if (cookie.Name == ConfigurationManager.Current.Config.CookieNames.UserSession && !SessionHashCookie.IsEmpty())
                    {
                        cookieBuilder.Append(SessionHashCookie);
                        sessionHashFound = true;
                        continue;
                    }
                    cookieBuilder.Append(cookie.Name + "=" + cookie.Value + ";");
                }
            }
            // If the stored cookies had no session cookie, the held value is still appended at the
            // end, so the session is sent even when the content manager never saw it.
            if (!sessionHashFound && !SessionHashCookie.IsEmpty())
            {
                cookieBuilder.Append(SessionHashCookie);
            }
            // An empty Cookie header is rejected, which would fail the request before it is sent.
            if (cookieBuilder.Length > 0)
                message.Headers.Add("Cookie", cookieBuilder.ToString());
        }

        // post and receive a string
        public async Task<string> PostJsonAsync(string url, string jsonValue, CancellationToken cancelToken)
        {
            // Stays null unless a success response arrives before cancellation. The empty catch
            // also absorbs the OperationCanceledException raised when the token fires mid-request.
            string result = null;
            var client = GetHttpClient();
            try
            {
                var content = new StringContent(jsonValue, Encoding.UTF8, "application/json");
                using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    AddCookies(message);
                    message.Content = content;
                    // ResponseContentRead buffers the whole body before SendAsync completes, so
                    // the token covers both sending and reading.
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancelToken).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode && !cancelToken.IsCancellationRequested)
                        {
                            result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Session cookies are taken only from successful, uncancelled
                            // responses.
                            ParseSessionCookies(response);
                        }
                    }
                }
            }
            catch (Exception) { }

            return result;
        }
        public async Task<string> GetAsync(string url, CancellationToken cancelToken)
        {
            // Starts empty rather than null, unlike PostJsonAsync, so a failed GET yields an empty
            // string.
            string result = "";
            var client = GetHttpClient();
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    AddCookies(message);
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancelToken).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode && !cancelToken.IsCancellationRequested)
                        {
                            result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            ParseSessionCookies(response);
                        }
                    }
                }
            }
            catch (Exception) { }

            return result;
        }

        private void ParseSessionCookies(HttpResponseMessage response)
        {
            string cookie = "";
            // SingleOrDefault runs over the header groups. When there is no Set-Cookie header it
            // yields the default pair, whose Value is null.
            var setCookies = response.Headers.SingleOrDefault(header => header.Key == "Set-Cookie").Value;
            if (setCookies != null)
            {
                foreach (var setCookie in setCookies)
                {
                    // Takes the first Set-Cookie entry containing the session cookie name, cuts
                    // from that name up to the first ';', and re-adds ';'. For example, "sess=abc;
                    // path=/; HttpOnly" becomes "sess=abc;".
                    if (setCookie.IndexOf(ConfigurationManager.Current.Config.CookieNames.UserSession) >= 0)
                    {
                        var sessionCookie = setCookie.Substring(setCookie.IndexOf(ConfigurationManager.Current.Config.CookieNames.UserSession));
                        var endIndex = sessionCookie.IndexOf(';');
                        cookie = (endIndex >= 0 ? sessionCookie.Substring(0, endIndex) : sessionCookie) + ";";
                        break;
                    }
                }
            }

            if (!cookie.IsEmpty())
            {
                // A value beginning with name=deleted clears the held session, so AddCookies stops
                // sending it. When no session cookie was set at all, SessionHashCookie keeps its
                // previous value.
                if (cookie.StartsWith(ConfigurationManager.Current.Config.CookieNames.UserSession + "=deleted"))
                    SessionHashCookie = "";
                else
                    SessionHashCookie = cookie;
            }
        }
    }
}
