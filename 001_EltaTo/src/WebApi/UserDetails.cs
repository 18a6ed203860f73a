/*
 * Reads and updates the user's details as JSON through BaseApi and returns each answer as a
 * JObject. The default endpoint is Api.User.Url from the current configuration, reached through
 * null-conditionals. When it is unset, GetUrl(null) gives null and the request URL falls back to
 * an empty string. FetchAsync and PostAsync share one static token source, so either call cancels
 * any call of this class still running. Cancelled, failed or non-JSON calls return an empty
 * JObject.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;
using Newtonsoft.Json.Linq;

namespace EltaTo.WebApi
{
    public class UserDetails
    {
        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            // A missing configuration, Api, User or Url ends the chain as null without throwing.
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : WebApplication.GetUrl(ConfigurationManager.Current?.Config?.Api?.User?.Url);

            Cancel();

            _cts = new CancellationTokenSource();

            return baseUrl;
        }

        public static void Cancel()
        {
            if (_cts != null)
                _cts.Cancel();
        }

        public static async Task<JObject> FetchAsync()
        {
            return await FetchAsync(null).ConfigureAwait(false);
        }

        public static async Task<JObject> FetchAsync(string baseUrl)
        {
            baseUrl = InitSearch(baseUrl);
            var url = baseUrl ?? "";
            var cts = _cts.Token;
            var json = await BaseApi.Current.GetAsync(url, cts).ConfigureAwait(false);
            if (!json.IsEmpty() && !cts.IsCancellationRequested)
            {
                try
                {
                    return JObject.Parse(json);
                }
                catch (Exception)
                {
                }
            }
            return new JObject();
        }
        public static async Task<JObject> PostAsync(string jsonValue)
        {
            return await PostAsync(null, jsonValue).ConfigureAwait(false);
        }
        public static async Task<JObject> PostAsync(string baseUrl, string jsonValue)
        {
            baseUrl = InitSearch(baseUrl);
            var url = baseUrl ?? "";
            var cts = _cts.Token;
            // The posted body is the caller's JSON text as given. The session cookie handling in
            // BaseApi applies to it like any other request.
            var json = await BaseApi.Current.PostJsonAsync(url, jsonValue, cts).ConfigureAwait(false);
            if (!json.IsEmpty() && !cts.IsCancellationRequested)
            {
                try
                {
                    return JObject.Parse(json);
                }
                catch (Exception)
                {
                }
            }
            return new JObject();
        }
    }
}
