/*
 * Runs a search by name against the search endpoint and parses the JSON answer into a JObject.
 * Each search cancels the previous one through the shared static token source. A superseded or
 * failed search gives an empty JObject.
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
    public class Web
    {
        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : WebApplication.GetUrl(ConfigurationManager.SearchUrl);

            Cancel();

            _cts = new CancellationTokenSource();

            return baseUrl;
        }

        public static void Cancel()
        {
            if (_cts != null)
                _cts.Cancel();
        }

        public static async Task<JObject> FindAsync(string name)
        {
            return await FindAsync(name, null).ConfigureAwait(false);
        }

        public static async Task<JObject> FindAsync(string name, string baseUrl)
        {
            baseUrl = InitSearch(baseUrl);
            // name is appended to the base exactly as given, with no separator or encoding, so
            // base B and name "aspirin" give "Baspirin". A null base is first replaced by the
            // default search path.
            var url = baseUrl + name;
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
    }
}
