using System;
using System.Linq;
using EltaTo.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace EltaTo.Tests
{
    /// <summary>
    /// The site's API replacement, hosted in this process on a free loopback port, with the app's
    /// requests pointed at it through ELTATO_SERVER.
    /// </summary>
    public static class Site
    {
        static readonly Lazy<string> _address = new Lazy<string>(() =>
        {
            var app = SiteServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        });

        /// <summary>Starts the site if needed and sends the app's requests to it.</summary>
        public static void Up() => Environment.SetEnvironmentVariable("ELTATO_SERVER", _address.Value);

        /// <summary>Sends the app's requests to a loopback port where nothing listens.</summary>
        public static void Down() => Environment.SetEnvironmentVariable("ELTATO_SERVER", "http://127.0.0.1:9");
    }
}
