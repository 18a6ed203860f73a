// Stand-in for ModernHttpClient: NativeMessageHandler is a plain HttpClientHandler. Where the
// setting ELTATO_SERVER is set (e.g. http://127.0.0.1:5080), requests for the site's hosts
// (*.medref.example) go to that address instead; nothing else about a request changes.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var server = Environment.GetEnvironmentVariable("ELTATO_SERVER");
            var uri = request.RequestUri;
            if (!string.IsNullOrEmpty(server) && uri != null && uri.IsAbsoluteUri && uri.Host.EndsWith(".medref.example", StringComparison.OrdinalIgnoreCase))
            {
                request.RequestUri = new Uri(new Uri(server), uri.PathAndQuery);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
