/*
 * Tests core rules without any screens: which configuration wins when starting offline, how URLs
 * are classified and built, and how search and pharmacy responses are parsed. They also cover the
 * receipt rules for ad-free and the order of the tiles. ConfigurationManager.Current,
 * Settings.Current and TransactionManager.Current are shared singletons. Each test therefore
 * resets the configuration first, and the tests that change settings or receipts restore them in a
 * finally block, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EltaTo.DataLayer;
using EltaTo.Managers;
using EltaTo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xunit;

namespace EltaTo.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Many rules read the base URL and the cookie names from the configuration, so each test
        /// starts from the built-in one.
        /// </summary>
        static Configuration DefaultConfig()
        {
            ConfigurationManager.Current.Config = null;
            return ConfigurationManager.Current.Config;
        }

        /// <summary>
        /// Empties the archive table, stores the given rows and cuts the network, so
        /// InitializeAsync can only choose between the built-in configuration and the archive. The
        /// finally block restores network access even when initialization throws. The method
        /// returns the version that won.
        /// </summary>
        static async Task<int> StartOffline(params ConfigurationArchive[] archive)
        {
            DefaultConfig();
            await LanritroDatabaseAsync.Current.Delete<ConfigurationArchive>();
            foreach (var row in archive) await row.SaveAsync();
            Connectivity.NetworkAccess = NetworkAccess.None;
            try { await ConfigurationManager.Current.InitializeAsync(); }
            finally { Connectivity.NetworkAccess = NetworkAccess.Internet; }
            return ConfigurationManager.Current.Config.Version;
        }

        static ConfigurationArchive Archived(int version, string json) => new ConfigurationArchive { ConfigVersion = version, ConfigJson = json, DateCreated = DateTime.Now };

        [Fact]
        public async Task Configuration_BuiltInThenNewerArchiveAndABrokenArchiveIsSkipped()
        {
            // With no archive, the built-in version 26 is used.
            Assert.Equal(26, await StartOffline());

            var newer = DefaultConfig();
            newer.Version = 31;
            // A valid archive of version 31 is newer than 26, so it replaces the built-in one.
            Assert.Equal(31, await StartOffline(Archived(31, JsonConvert.SerializeObject(newer))));

            // The newest archived row is broken: it is skipped and the built-in one stays.
            Assert.Equal(26, await StartOffline(Archived(31, JsonConvert.SerializeObject(newer)), Archived(40, "{\"version\":40}")));

            // An archive not newer than the built-in one is ignored.
            newer.Version = 20;
            // An archive of version 20 is older than 26, so 26 stays.
            Assert.Equal(26, await StartOffline(Archived(20, JsonConvert.SerializeObject(newer))));
            // Unparsable JSON gives null instead of an exception.
            Assert.Null(ConfigurationManager.GetConfig("{ not json"));
        }

        [Fact]
        public void WebApplication_UrlRules()
        {
            DefaultConfig();
            // A relative path gets the site's base URL; an absolute URL is returned as it is.
            Assert.Equal("https://www.medref.example/pill", WebApplication.GetUrl("/pill"));
            Assert.Equal("https://other.example/x", WebApplication.GetUrl("https://other.example/x"));

            Assert.True(WebApplication.UrlIsDrugsCom("https://www.medref.example/a"));
            // The site's domain appearing in the path does not count; only the host does.
            Assert.False(WebApplication.UrlIsDrugsCom("https://evil.example/medref.example"));

            Assert.True(WebApplication.UrlIsMednotes("https://www.medref.example/mednotes/"));
            // An image under /mednotes/ is not the mednotes page.
            Assert.False(WebApplication.UrlIsMednotes("https://www.medref.example/mednotes/a.jpg"));
            // A login URL whose encoded nexturl points to mednotes counts as mednotes.
            Assert.True(WebApplication.UrlIsMednotes("https://www.medref.example/account/login?nexturl=https%3A%2F%2Fwww.medref.example%2Fmednotes%2F"));

            // nexturl is decoded fully, including its own query. With no nexturl the result is an
            // empty string, not null.
            Assert.Equal("https://www.medref.example/b?c=1", WebApplication.GetRedirectUrl("https://www.medref.example/a?nexturl=https%3A%2F%2Fwww.medref.example%2Fb%3Fc%3D1"));
            Assert.Equal("", WebApplication.GetRedirectUrl("https://www.medref.example/a"));
            Assert.False(WebApplication.UrlIsMednotes("https://www.medref.example/a?nexturl=https%3A%2F%2Fwww.medref.example%2Fb&x=1&x=2"));

            Assert.True(WebApplication.UrlIsAuthenticationProvider("https://www.medref.example/Account/Authorize?p=g"));
            Assert.False(WebApplication.UrlIsAuthenticationProvider("https://www.medref.example/account/authorize-response"));

            // The term is trimmed and its inner space becomes "+".
            Assert.Equal("https://www.medref.example/search.php?searchterm=aspirin+81", WebApplication.GetSearchPageUrl(" aspirin 81 "));
            Assert.True(WebApplication.UrlDisplayInBrowser("https://www.medref.example/forum/x"));
            Assert.True(WebApplication.UrlDisplayInApp("https://adssettings.google.com/x"));
        }

        [Fact]
        public void SearchResult_SectionsWithTheProductSectionLeftOut()
        {
            DefaultConfig();
            var json = JObject.Parse(@"{ 'query': 'asp', 'resultCount': 3, 'results': [
                { 'heading': 'Drugs', 'items': [ { 'title': 'Aspirin', 'subtitle': 'pain', 'url': '/aspirin.html', 'auxiliary': 1, 'sectionId': 1 } ] },
                { 'heading': 'Products', 'items': [ { 'title': 'Aspirin 81', 'url': '/p', 'sectionId': 5 } ] },
                { 'heading': 'Mixed', 'items': [ { 'title': 'Asp one', 'url': '/1', 'sectionId': 5 }, { 'title': 'Asp two', 'url': '/2', 'sectionId': 2 } ] } ] }");
            // Items with sectionId 5 are dropped. The Products section is then empty and is left
            // out, while Mixed keeps only "Asp two".
            var result = new WebSearchResult(json);

            Assert.Equal("asp", result.Query);
            // Count is the response's resultCount of 3, not the 2 items that remain.
            Assert.Equal(3, result.Count);
            Assert.Equal(new[] { "Drugs", "Mixed" }, result.Results.Select(s => s.Heading));
            Assert.Equal(new[] { "Asp two" }, result.Results[1].Items.Select(i => i.Title));
            Assert.True(result.Results[0].Items[0].IsAuxiliary);
            // A response without results gives an empty list, not null.
            Assert.Empty(new WebSearchResult(new JObject()).Results);
        }

        [Fact]
        public void PharmacyResult_ZipPhoneDistanceAndResponseStatus()
        {
            DefaultConfig();
            // The numeric zip 2108 is padded to "02108" and the ten-digit phone is grouped 3-3-4.
            // The phone "n/a" becomes empty. A distance of 10 becomes 6.21371192 miles, which
            // treats the stored distance as kilometres. The empty address_2 is left out of the
            // address.
            var response = new PharmacySearchResponse(JObject.Parse(@"{ 'pharmacies': [
                { 'name': 'Corner', 'address_1': '1 Main St', 'address_2': '', 'city': 'Boston', 'state': 'MA', 'zip': 2108, 'latitude': 42.35, 'longitude': -71.06, 'distance': 10, 'phone_number': '6175551234' },
                { 'name': 'No phone', 'zip': '90210', 'phone_number': 'n/a' } ],
                'location': { 'latitude': 42.3, 'longitude': -71.1, 'radius': 16 } }"));

            Assert.True(response.IsValid);
            Assert.Equal("2 pharmacies found", response.Status);
            var first = response.Results[0];
            Assert.Equal("02108", first.Zip);
            Assert.Equal("617 555 1234", first.Phone);
            Assert.Equal(6.21371192, first.DistanceInMiles, 6);
            Assert.Equal("1 Main St, " + Environment.NewLine + "Boston, MA 02108", first.Address);
            Assert.Equal("google.navigation:q=42.35,-71.06", first.GoogleGeoLink);
            Assert.Equal("", response.Results[1].Phone);
            Assert.Equal(16, response.Location.Radius);

            // An empty response is invalid and reports "No pharmacies found".
            var empty = new PharmacySearchResponse(new JObject());
            Assert.False(empty.IsValid);
            Assert.Equal("No pharmacies found", empty.Status);
        }

        [Fact]
        public void AdFree_OnlyFromAValidUnexpiredAdFreeReceipt()
        {
            DefaultConfig();
            // Starting from the last day of January, three months lands on the last day of April,
            // the month-end clamp that DateTime.AddMonths applies. The ".0099" suffix still reads
            // as one year, and CalculateStartDate reverses the calculation.
            var start = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(start.AddDays(7), TransactionReceipt.CalculateExpiryDate("com.drugs.app.adfree.subscription.duration1week", start));
            Assert.Equal(new DateTime(2026, 4, 30), TransactionReceipt.CalculateExpiryDate("com.drugs.app.adfree.subscription.duration3month", start).Date);
            Assert.Equal(start.AddYears(1), TransactionReceipt.CalculateExpiryDate("com.drugs.app.adfree.subscription.duration1year.0099", start));
            Assert.Equal(start, TransactionReceipt.CalculateStartDate("com.drugs.app.adfree.subscription.duration1year", start.AddYears(1)));

            // Expiry is set relative to now, so the cases keep their meaning on any day the test
            // runs.
            TransactionReceipt Receipt(bool? valid, int daysLeft, string product = "com.drugs.app.adfree.subscription.duration1year")
                => new TransactionReceipt { ProductId = product, IsValid = valid, ExpirationDate = DateTime.UtcNow.AddDays(daysLeft) };

            // The shared receipt list is saved here and restored in the finally block, with
            // ad-free recomputed from it.
            var receipts = TransactionManager.Current.Receipts;
            try
            {
                // Only a receipt that is valid, unexpired and for an ad-free product makes the app
                // ad-free. A receipt marked false or null, an expired one, or one for another
                // product does not.
                foreach (var (list, adFree) in new[]
                {
                    (new List<TransactionReceipt> { Receipt(true, 30) }, true),
                    (new List<TransactionReceipt> { Receipt(false, 30), Receipt(null, 30) }, false),
                    (new List<TransactionReceipt> { Receipt(true, -1) }, false),
                    (new List<TransactionReceipt> { Receipt(true, 30, "com.other.product") }, false),
                })
                {
                    TransactionManager.Current.Receipts = list;
                    Settings.Current.CheckAdFree();
                    Assert.Equal(adFree, Settings.Current.IsAdFree);
                }
            }
            finally
            {
                TransactionManager.Current.Receipts = receipts;
                Settings.Current.CheckAdFree();
            }
        }

        [Fact]
        public void Tiles_ConsumerOrProfessionalOrderAndRemoveAdsHiddenWhenAdFree()
        {
            var settings = Settings.Current;
            try
            {
                settings.IsProfessional = false;
                settings.IsAdFree = false;
                settings.ResetWebApplications();
                var consumer = settings.WebApplications;
                // Outside ad-free mode, every TYPE_OF_WEBAPP member gives exactly one tile.
                Assert.Equal(Enum.GetValues(typeof(Constants.TYPE_OF_WEBAPP)).Length, consumer.Count);
                Assert.Equal(consumer.OrderBy(t => t.OrdinalConsumer), consumer);
                // The same list instance comes back until ResetWebApplications builds a new one.
                Assert.Same(consumer, settings.WebApplications);

                settings.IsProfessional = true;
                settings.ResetWebApplications();
                var professional = settings.WebApplications;
                Assert.NotSame(consumer, professional);
                Assert.Equal(professional.OrderBy(t => t.OrdinalProfessional), professional);
                Assert.NotEqual(consumer.Select(t => t.ID), professional.Select(t => t.ID));

                settings.IsAdFree = true;
                settings.ResetWebApplications();
                // In ad-free mode the RemoveAds tile is left out.
                Assert.DoesNotContain(settings.WebApplications, t => t.ID == (int)Constants.TYPE_OF_WEBAPP.RemoveAds);
            }
            finally
            {
                settings.IsProfessional = false;
                settings.IsProfessionalSet = false;
                settings.IsAdFree = false;
                settings.ResetWebApplications();
            }
        }
    }
}
