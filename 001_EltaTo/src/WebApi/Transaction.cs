/*
 * Fetches and posts transaction data as JSON through BaseApi and parses each answer into a
 * JObject. FetchAsync and PostAsync share one static token source, so starting either cancels any
 * fetch or post of this class still running, and that earlier call then returns an empty JObject.
 * An empty or null baseUrl falls back to the configured transaction path, which GetUrl makes
 * absolute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.Helpers;
using Newtonsoft.Json.Linq;

namespace EltaTo.WebApi
{
    public class Transaction
    {
        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : WebApplication.GetUrl(ConfigurationManager.TransactionUrl);

            // This Cancel is what makes a fetch and a post cut each other off, because both go
            // through InitSearch.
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
            // The ?? "" keeps the URL non-null when GetUrl hands back null for an unset path.
            var url = baseUrl ?? "";
            var cts = _cts.Token;
            var json = await BaseApi.Current.GetAsync(url, cts).ConfigureAwait(false);
            // A superseded fetch returns an empty object even if the server answered.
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
            // The caller's JSON is sent unchanged as the body. Any failure, including an answer
            // that is not JSON, gives an empty JObject.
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
