/*
 * Fetches the configuration JSON through BaseApi and turns it into a Models.Configuration via
 * ConfigurationManager.GetConfig. Each FindAsync call cancels the previous one through the shared
 * static token source, so only the latest request can produce a result. A superseded, failed,
 * empty or unparseable fetch returns null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;

namespace EltaTo.WebApi
{
    public class Configuration
    {
        /// <summary>
        /// The default endpoint is built once, when the class is first used. GetUrl makes the
        /// relative path absolute on the site host.
        /// </summary>
        static string _searchUrl = WebApplication.GetUrl("/api/config/dcuber/");

        private static CancellationTokenSource _cts;

        private static string InitSearch(string baseUrl)
        {
            baseUrl = !baseUrl.IsEmpty() ? baseUrl : _searchUrl;

            // The old source is cancelled before _cts is replaced, so the earlier request's token
            // fires and that FindAsync returns null.
            Cancel();

            _cts = new CancellationTokenSource();

            return baseUrl;
        }

        public static void Cancel()
        {
            if (_cts != null)
                _cts.Cancel();
        }

        public static async Task<Models.Configuration> FindAsync()
        {
            return await FindAsync(null).ConfigureAwait(false);
        }

        public static async Task<Models.Configuration> FindAsync(string baseUrl)
        {
            baseUrl = InitSearch(baseUrl);
            var url = baseUrl ?? "";
            var cts = _cts.Token;
            var json = await BaseApi.Current.GetAsync(url, cts).ConfigureAwait(false);
            if (!json.IsEmpty() && !cts.IsCancellationRequested)
            {
                try
                {
                    return ConfigurationManager.GetConfig(json);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }
}
