/*
 * Tests of configuration, search, pharmacy lookup, transactions, log posting and user info call
 * the managers and WebApi directly against SiteServer, with no screens involved. The constructor
 * points the app's requests at the in-process site and drops any loaded configuration, and xUnit
 * runs it before each test. Database tables and server records that a test fills are cleared in
 * that test, and the shared network, culture and site state is restored in finally blocks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EltaTo.DataLayer;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.Server;
using Xamarin.Essentials;
using Xunit;

namespace EltaTo.Tests
{
    public class WebJobsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test here.
        /// </summary>
        public WebJobsTests()
        {
            Site.Up();
            ConfigurationManager.Current.Config = null;
        }

        [Fact]
        public async Task Configuration_NewerWebConfigIsAdoptedAndArchived_ThenUsedOffline()
        {
            // The archived configurations are deleted, so the first InitializeAsync has to fetch
            // version 30 from the site.
            await LanritroDatabaseAsync.Initialize();
            await LanritroDatabaseAsync.Current.Delete<ConfigurationArchive>();

            await ConfigurationManager.Current.InitializeAsync();
            Assert.Equal(30, ConfigurationManager.Current.Config.Version);
            Assert.Contains("com.drugs.app.adfree.subscription.duration1year", ConfigurationManager.Current.Config.AppProducts);

            // With Config cleared and the network cut, the second InitializeAsync must fall back
            // on the archive saved by the first.
            ConfigurationManager.Current.Config = null;
            Connectivity.NetworkAccess = NetworkAccess.None;
            try { await ConfigurationManager.Current.InitializeAsync(); }
            finally { Connectivity.NetworkAccess = NetworkAccess.Internet; }
            Assert.Equal(30, ConfigurationManager.Current.Config.Version);
        }

        [Fact]
        public async Task Search_GivesTheMatchesUnderTheirHeadings_WithoutTheProductSection()
        {
            // Searching 'asp' gives three headings in this order, with no product section. The
            // pill identifier entry is marked auxiliary.
            var result = new WebSearchResult(await WebApi.Web.FindAsync("asp"));

            Assert.Equal("asp", result.Query);
            Assert.Equal(new[] { "Drugs", "Conditions", "Pill Identifier" }, result.Results.Select(s => s.Heading));
            Assert.Equal(new[] { "Aspirin", "Aspirin and caffeine" }, result.Results[0].Items.Select(i => i.Title));
            Assert.True(result.Results[2].Items[0].IsAuxiliary);
        }

        [Fact]
        public async Task Pharmacies_ByZipAndByLocation_NearestFirst_AndAnUnknownZipIsEmpty()
        {
            var byZip = new PharmacySearchResponse(await WebApi.Pharmacy.FindByZipAsync(10001));
            Assert.True(byZip.IsValid);
            Assert.Equal("3 pharmacies found", byZip.Status);
            Assert.Equal("Chelsea Pharmacy", byZip.Results[0].Name);
            // Results come sorted by distance, and the response carries the searched location.
            Assert.Equal(byZip.Results.OrderBy(r => r.Distance), byZip.Results);
            Assert.Equal(40.7506, byZip.Location.Latitude);

            // A zip below 10000 loses its leading zero as a number; the site pads it again.
            var boston = new PharmacySearchResponse(await WebApi.Pharmacy.FindByZipAsync(2108));
            Assert.Equal(2, boston.Results.Count);
            Assert.Equal("02108", boston.Results[0].Zip);

            var byLocation = new PharmacySearchResponse(await WebApi.Pharmacy.FindByLocationAsync(41.8858, -87.6181));
            Assert.Equal(new[] { "Loop Pharmacy" }, byLocation.Results.Select(r => r.Name));

            // A device whose numbers have a decimal comma still sends and links the coordinates with dots.
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 41.8858 is written as 41,8858. The request and the navigation links
            // must still use dots.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                byLocation = new PharmacySearchResponse(await WebApi.Pharmacy.FindByLocationAsync(41.8858, -87.6181));
                Assert.Equal(new[] { "Loop Pharmacy" }, byLocation.Results.Select(r => r.Name));
                Assert.Equal(41.8858, byLocation.Location.Latitude);
                // Both links use the pharmacy's own coordinates, not the searched point.
                Assert.Equal("google.navigation:q=41.8847,-87.624", byLocation.Results[0].GoogleGeoLink);
                Assert.EndsWith("&sll=41.8847,-87.624", byLocation.Results[0].AppleGeoLink);
            }
            finally { CultureInfo.CurrentCulture = culture; }

            var unknown = new PharmacySearchResponse(await WebApi.Pharmacy.FindByZipAsync(99999));
            // Zip 99999 gives an invalid response with no results.
            Assert.False(unknown.IsValid);
            Assert.Empty(unknown.Results);
        }

        /// <summary>
        /// Builds a one-year subscription receipt whose receipt and purchase data are a token made
        /// from its id. Whether it is paid is decided on the site through MarkPaid.
        /// </summary>
        static TransactionReceipt Receipt(string id, string guid) => new TransactionReceipt
        {
            TransactionId = id,
            ReceiptId = "token-" + id,
            PurchaseData = "token-" + id,
            ProductId = "com.drugs.app.adfree.subscription.duration1year",
            PurchaseDate = DateTime.UtcNow,
            ExpirationDate = DateTime.UtcNow.AddYears(1),
            UserGuid = guid,
            PurchaseType = TransactionReceipt.TransactionType.Subscription
        };

        [Fact]
        public async Task Transactions_UnpaidStaysWithAds_PaidMakesAdFree_AndAGuidRestoresItsReceipts()
        {
            var settings = Settings.Current;
            var guid = Guid.NewGuid().ToString();
            // Receipts are wiped and the manager is re-initialized, so only this test's receipts
            // exist.
            await LanritroDatabaseAsync.Current.Delete<TransactionReceipt>();
            await TransactionManager.Current.Initialize(TransactionReceipt.OSType.Android);
            try
            {
                var unpaid = Receipt("GPA.unpaid." + guid, guid);
                // An unpaid receipt is saved and validated but is not valid. Ads stay on, and no
                // remove_ads cookie is set.
                await TransactionManager.Current.SaveReceipt(unpaid);
                Assert.True(unpaid.IsSaved);
                Assert.True(unpaid.IsValidated);
                Assert.False(unpaid.IsValid);
                Assert.False(settings.IsAdFree);
                Assert.Null(settings.ContentManager.GetCookieValue("remove_ads"));

                var paid = Receipt("GPA.paid." + guid, guid);
                // Marking the receipt paid before saving makes validation succeed. The app becomes
                // ad-free, remove_ads is 1, and the product id is recorded.
                SiteServer.MarkPaid(paid.TransactionId);
                await TransactionManager.Current.SaveReceipt(paid);
                Assert.True(paid.IsValid);
                Assert.True(settings.IsAdFree);
                Assert.Equal("1", settings.ContentManager.GetCookieValue("remove_ads"));
                Assert.Equal(paid.ProductId, settings.AdFreeProductId);

                // A new install: no receipts on the device, restored by the guid.
                await LanritroDatabaseAsync.Current.Delete<TransactionReceipt>();
                await TransactionManager.Current.Initialize(TransactionReceipt.OSType.Android);
                // Restoring by guid returns true and brings back both receipts, paid and unpaid.
                // Both id lists are sorted, because the restore order is not asserted.
                Assert.True(await TransactionManager.Current.RestoreTransactionsFromUserId(guid));
                Assert.Equal(new[] { paid.TransactionId, unpaid.TransactionId }.OrderBy(x => x), TransactionManager.Current.Receipts.Select(r => r.TransactionId).OrderBy(x => x));
                Assert.True(settings.IsAdFree);
                // A guid with no receipts restores nothing and returns false.
                Assert.False(await TransactionManager.Current.RestoreTransactionsFromUserId(Guid.NewGuid().ToString()));
            }
            finally
            {
                SiteServer.Transactions.TryRemove("GPA.paid." + guid, out _);
                SiteServer.Transactions.TryRemove("GPA.unpaid." + guid, out _);
                App.ForgetPurchases();
            }
        }

        [Fact]
        public async Task Log_IsPostedAndStored_AndNotSentWhenTheSiteIsDown()
        {
            LogManager.Current.Log("Posting test entry");
            var before = SiteServer.Logs.Count;
            // Post returns true and adds one log, with the reference in its summary and the logged
            // entries in its data.
            Assert.True(await LogManager.Current.Post("REF-123"));
            Assert.Equal(before + 1, SiteServer.Logs.Count);
            var posted = SiteServer.Logs.Last();
            Assert.Contains("Reference: REF-123", (string)posted["summary"]);
            Assert.Contains("Posting test entry", (string)posted["data"]);

            Site.Down();
            // With the site unreachable, Post returns false.
            try { Assert.False(await LogManager.Current.Post("REF-124")); }
            finally { Site.Up(); }
        }

        [Fact]
        public void UserInfo_FromTheSessionCookie_FillsUserAndAnalyticsData_AndWithoutItLoggedOut()
        {
            var settings = Settings.Current;
            // The session cookie's name is read from the configuration.
            var sessionName = ConfigurationManager.Current.Config.CookieNames.UserSession;
            try
            {
                settings.ContentManager.AddCookie(sessionName, "3f1c9a7e5b2d4c6a8e0f1a2b3c4d5e6f", DateTime.Now.AddDays(1), false);
                // The cookie plus a refresh logs in as user 1001, with details and the
                // professional flag. Analytics user-data slots 1, 2, 5 and 6 are filled from them.
                App.RefreshUser();

                Assert.True(settings.IsLoggedIn);
                Assert.Equal(1001, settings.UserId);
                Assert.Equal("Pat Doctor", (string)settings.UserDetail["user"]["details"]["name"]);
                Assert.True(settings.IsProfessional);
                Assert.Equal("True", AnalyticsManager.AnalyticsUserData[1]);
                Assert.Equal("True", AnalyticsManager.AnalyticsUserData[2]);
                Assert.Equal("3", AnalyticsManager.AnalyticsUserData[5]);
                Assert.Equal("12", AnalyticsManager.AnalyticsUserData[6]);

                // After logout, a refresh clears the user id and resets slots 1 and 5.
                settings.ContentManager.Logout();
                App.RefreshUser();
                Assert.False(settings.IsLoggedIn);
                Assert.Null(settings.UserId);
                Assert.Equal("False", AnalyticsManager.AnalyticsUserData[1]);
                Assert.Equal("", AnalyticsManager.AnalyticsUserData[5]);

                // Still signed out: nothing changed, so analytics has nothing new to send.
                settings.HasUserDataChanged = false;
                App.RefreshUser();
                Assert.False(settings.HasUserDataChanged);
            }
            finally
            {
                // Logs out and clears the professional flags, then refreshes, so later tests start
                // signed out.
                settings.ContentManager.Logout();
                settings.IsProfessional = false;
                settings.IsProfessionalSet = false;
                App.RefreshUser();
            }
        }
    }
}
