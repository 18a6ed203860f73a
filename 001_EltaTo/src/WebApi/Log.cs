/*
 * Posts a diagnostic log entry to the log endpoint. The caller's JSON text becomes the Data of a
 * GenericLog, whose Summary carries device diagnostics and an optional short reference. The whole
 * envelope is then serialized and sent through BaseApi.PostJsonAsync. Log posts share one static
 * token source, so starting a post cancels any post still in flight, and only the latest post can
 * return the server's parsed JSON.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTo.WebApi
{
    public class Log
    {
        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            // An empty or null baseUrl falls back to the configured log path, which GetUrl makes
            // absolute.
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : WebApplication.GetUrl(ConfigurationManager.LogUrl);

            Cancel();

            _cts = new CancellationTokenSource();

            return baseUrl;
        }

        public static void Cancel()
        {
            if (_cts != null)
                _cts.Cancel();
        }

        public static async Task<JObject> PostAsync(string jsonValue, string reference)
        {
            return await PostAsync(null, jsonValue, reference).ConfigureAwait(false);
        }
        public static async Task<JObject> PostAsync(string baseUrl, string jsonValue, string reference)
        {
            baseUrl = InitSearch(baseUrl);
            var url = baseUrl ?? "";
            var cts = _cts.Token;
            // Data is assigned jsonValue as a string, so it is serialized as an escaped string
            // inside the envelope rather than as a nested object.
            var log = new GenericLog
            {
                Type = "Log",
                Module = "EltaTo",
                Summary = "Log stack for EltaTo App " + DeviceHelper.DeviceDiagnostics + ".",
                Data = jsonValue
            };
            if (!reference.IsEmpty())
            {
                // References are capped at 20 characters, so a 32-character reference adds only
                // its first 20 to the summary.
                if (reference.Length > 20)
                    reference = reference.Substring(0, 20);
                log.Summary += " Reference: " + reference;
            }
            var json = await BaseApi.Current.PostJsonAsync(url, JsonConvert.SerializeObject(log), cts).ConfigureAwait(false);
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
            // Empty object when the post failed, returned nothing, was not JSON or was superseded.
            return new JObject();
        }
    }
}
