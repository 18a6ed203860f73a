/*
 * Looks up pharmacies near a zip code or a coordinate pair. Each helper builds a query URL from
 * the default pharmacy search path and a parameter name taken from the configuration. FindAsync
 * then GETs that URL through BaseApi and parses the answer into a JObject. The shared static token
 * source means a new search cancels the previous one. Superseded, failed or non-JSON searches give
 * an empty JObject.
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
    public class Pharmacy
    {
        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : WebApplication.GetUrl(ConfigurationManager.SearchPharmacyUrl);

            Cancel();

            _cts = new CancellationTokenSource();

            return baseUrl;
        }

        public static void Cancel()
        {
            if (_cts != null)
                _cts.Cancel();
        }

        public static async Task<JObject> FindByZipAsync(int zip)
        {
            // InitSearch runs while the URL string is being built, which cancels the last search
            // and sets the _cts that FindAsync reads next. With ParameterZip "zip" and 10001, the
            // tail is "zip=10001". A missing config section leaves the name blank through the
            // null-conditional chain.
            return await FindAsync($"{InitSearch("")}{ConfigurationManager.Current.Config?.Api?.SearchPharmacy?.ParameterZip}={zip}").ConfigureAwait(false);
        }

        public static async Task<JObject> FindByLocationAsync(double latitude, double longitude)
        {
            // Coordinates are formatted with the invariant culture and joined as "lat,long", for
            // example "40.7,-74.0".
            return await FindAsync(FormattableString.Invariant($"{InitSearch("")}{ConfigurationManager.Current.Config?.Api?.SearchPharmacy?.ParameterLocation}={latitude},{longitude}")).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads _cts directly, so an earlier InitSearch call must have set it, as both helpers do.
        /// A direct call does not cancel a search that is already running.
        /// </summary>
        public static async Task<JObject> FindAsync(string url)
        {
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
