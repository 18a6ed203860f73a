/*
 * End-to-end tests drive the Android app through the App and Phone helpers. Each test starts the
 * home screen and opens a screen by URL or by a control, then acts on widgets inside Phone.Run.
 * Results that arrive asynchronously are polled with Phone.WaitFor. Purchases, pharmacy search,
 * ad-free state, analytics and push notifications are checked against SiteServer, whose
 * transactions, paid marks and notification tokens the tests seed and read. Settings.Current,
 * recorded purchases and SiteServer data outlive a single test, so each test that changes them
 * undoes the change in a finally block.
 */
using System;
using System.Linq;
using Android;
using Android.Gms.Maps;
using Android.Widget;
using AndroidX.AppCompat.App;
using EltaTo.Analytics;
using EltaTo.DataLayer;
using EltaTo.Droid;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.Server;
using Firebase.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;
using PurchaseManager = EltaTo.Droid.Managers.PurchaseManager;
using Resource = EltaTo.Droid.Resource;

namespace EltaTo.Tests
{
    public class FeatureTests
    {
        /// <summary>
        /// Starts the app, has the home screen load the given URL, and returns the screen that
        /// opens as T. The URL decides where home routes, so the upgrade URL lands on
        /// UpgradeActivity and the discount card URL lands on DiscountCardActivity.
        /// </summary>
        static T Open<T>(string url) where T : Android.App.Activity
        {
            var home = App.Start();
            // Like every view interaction in these tests, the load goes through Phone.Run.
            Phone.Run(() => home.LoadWebView(url));
            return App.Screen<T>();
        }

        [Fact]
        public void Upgrade_ListsTheStoreProductsTheConfigurationNames_AndAPurchaseAnswersUnpaid()
        {
            // Recorded purchases are cleared first, so an ad-free state left by another test
            // cannot hide the unpaid outcome asserted at the end.
            App.ForgetPurchases();
            Open<UpgradeActivity>(EltaTo.Constants.APP_UPGRADE_URL);
            var list = App.View<ListView>(Resource.Id.upgradeList);
            // The rows are filled from the store query asynchronously, so the test waits for at
            // least one row before comparing them.
            Assert.True(Phone.WaitFor(() => list.RowCount > 0));
            // Expected layout: an UPGRADES header, then the two products each shown as title and
            // description joined by ' | ', then a SUBSCRIPTIONS header and the restore row. Row 1
            // is the one-year product, which is clicked next.
            Assert.Equal(new[] { "UPGRADES", "Remove ads for 1 year  | No ads for a year", "Remove ads for 3 months  | No ads for three months",
                                 "SUBSCRIPTIONS", "Restore active purchases | Requires a medref.example account" }, App.Rows(list));

            // Nothing is marked paid on SiteServer in this test, so buying row 1 is answered with
            // the 'Transaction failed' dialog.
            Phone.Run(() => list.GetRow(1).FindViewById<Button>(Resource.Id.btnBuy).PerformClick());
            Assert.True(Phone.WaitFor(() => Phone.Dialog?.Title == "Transaction failed"));
            // A failed purchase must leave both the ad-free flag and the purchase manager's
            // product list untouched.
            Assert.False(Settings.Current.IsAdFree);
            Assert.Empty(PurchaseManager.Current.PurchasedProducts);
        }

        [Fact]
        public void Upgrade_RestoreAsksTheTransactionApiWithTheDeviceId_AndListsWhatComesBack()
        {
            // A fresh GUID in the transaction id keeps this receipt apart from any other entry in
            // SiteServer.Transactions.
            var id = "GPA.restore." + Guid.NewGuid();
            SiteServer.MarkPaid(id);
            // The receipt is stored under the device id and marked paid, so the restore row on
            // this device finds it and it counts as a valid purchase.
            SiteServer.Transactions[id] = JObject.FromObject(new TransactionReceipt
            {
                TransactionId = id, ProductId = "com.drugs.app.adfree.subscription.duration3month", IsValid = true,
                PurchaseDate = DateTime.UtcNow.AddDays(-1), ExpirationDate = DateTime.UtcNow.AddMonths(3),
                UserGuid = Android.Provider.Settings.Secure.DeviceId
            });
            try
            {
                Open<UpgradeActivity>(EltaTo.Constants.APP_UPGRADE_URL);
                var list = App.View<ListView>(Resource.Id.upgradeList);
                // Five rows are the two headers, the two products and the restore row, so the
                // restore button is on row 4.
                Assert.True(Phone.WaitFor(() => list.RowCount == 5));
                Phone.Run(() => list.GetRow(4).FindViewById<Button>(Resource.Id.btnBuy).PerformClick());

                // Restoring lists the three-month product and changes row 1 to 'None available'.
                // Both must hold before ad-free is checked.
                Assert.True(Phone.WaitFor(() => App.Rows(list).Contains("Remove ads for 3 months  | No ads for three months") && App.Rows(list)[1] == "None available"));
                Assert.True(Settings.Current.IsAdFree);
            }
            finally
            {
                // Cleanup runs in finally, so a failed assertion still removes the server record
                // and the local purchases before the next test.
                SiteServer.Transactions.TryRemove(id, out _);
                App.ForgetPurchases();
            }
        }

        [Fact]
        public void DiscountCard_ByZip_ByLocation_ByAMapTap_RowsMarkersIntentsAndPrint()
        {
            var card = Open<DiscountCardActivity>(EltaTo.Constants.APP_DISCOUNT_CARD_URL);
            // The map comes from the one SupportMapFragment on the activity; Single throws if
            // there are none or several.
            var map = ((AppCompatActivity)card).SupportFragmentManager.Fragments.OfType<SupportMapFragment>().Single().Map;
            var zip = App.View<EditText>(Resource.Id.FindZipText);
            var list = App.View<ListView>(Resource.Id.PharmacyListView);

            // A zip that is no number does nothing.
            Phone.Run(() => { zip.Text = "abc"; zip.OnEditorAction(); });
            // An invalid zip gives no change to wait for, so Settle lets pending work finish. The
            // list keeps its single empty status row, and no markers are placed.
            Phone.Settle();
            Assert.Equal(new[] { "" }, App.Rows(list));
            Assert.Empty(map.Markers);

            Phone.Run(() => { zip.Text = "10001"; zip.OnEditorAction(); });
            // Zip 10001 gives four rows: the status row plus three pharmacies.
            Assert.True(Phone.WaitFor(() => list.RowCount == 4));
            // Each pharmacy row joins the name, a two-line address, the distance, the phone and a
            // Directions label with ' | '.
            Assert.Equal(new[] { "3 pharmacies found", "Chelsea Pharmacy | 250 W 26th St, " + Environment.NewLine + "New York, NY 10001 | 0.27 mi. | Ph: 212 555 0101 | Directions" },
                         App.Rows(list).Take(2));
            // Markers follow the result order, with one extra untitled marker after the three
            // pharmacies.
            Assert.Equal(new[] { "Chelsea Pharmacy", "Hudson Yards Rx", "Midtown Drugs", null }, map.Markers.Select(m => m.Title));

            // A row selects its marker; its phone and directions give their intents.
            Phone.Run(() => list.PerformItemClick(list.GetRow(2), 2, 2));
            // List position 2 is the second pharmacy, because position 0 is the status row, so
            // clicking it recolours marker index 1.
            Assert.Equal("hue210", map.Markers[1].Icon);
            // A marker selects its row, below the status row.
            Phone.Run(() => map.TapMarker(map.Markers[2]));
            // Tapping marker index 2, the third pharmacy, checks list position 3: the marker index
            // plus one for the status row.
            Assert.Equal(3, list.CheckedItemPosition);
            Phone.Run(() => list.GetRow(1).FindViewById<TextView>(Resource.Id.phone).PerformClick());
            Phone.Run(() => list.GetRow(1).FindViewById<TextView>(Resource.Id.direction).PerformClick());
            // The tel: URI keeps only the digits of 'Ph: 212 555 0101', giving 2125550101. The
            // directions URI carries the pharmacy's coordinates.
            Assert.Equal(new[] { "tel:2125550101", "google.navigation:q=40.7469,-73.9953" }, Phone.SentIntents.TakeLast(2).Select(i => i.Data.ToString()));

            // A map tap searches at the tapped coordinates, and the rows and markers are replaced
            // by the single result.
            Phone.Run(() => map.Tap(41.8858, -87.6181));
            Assert.True(Phone.WaitFor(() => App.Rows(list).FirstOrDefault() == "1 pharmacy found"));
            Assert.Equal("Loop Pharmacy", map.Markers[0].Title);

            // A permission request that was interrupted gives no results and counts as denied.
            Phone.Run(() => card.OnRequestPermissionsResult(0, new string[0], new Android.Content.PM.Permission[0]));
            // Passing empty permission and grant arrays models an interrupted request. The
            // activity treats it as a denial and shows a toast.
            Assert.StartsWith("Location permission is denied", Phone.Toasts.Last());

            // Phone.Location supplies the coordinates that the find-by-location button searches
            // from.
            Phone.Location = (42.3576, -71.0636);
            Phone.Run(() => App.View<Button>(Resource.Id.ButtonFindLocation).PerformClick());
            Assert.True(Phone.WaitFor(() => App.Rows(list).FirstOrDefault() == "2 pharmacies found"));

            Phone.Run(() => App.View<Button>(Resource.Id.PrintDiscountCard).PerformClick());
            // Printing the card queues a job named 'Discount Card'.
            Assert.Equal("Discount Card", Phone.PrintJobs.Last());
        }

        [Fact]
        public void AdFree_APaidReceiptHidesRemoveAds_SetsTheCookie_LoadsThroughValidation_AndALoginPutsTheUserIdOnIt()
        {
            var home = App.Start();
            var guid = Guid.NewGuid().ToString();
            var receipt = new TransactionReceipt
            {
                TransactionId = "GPA.adfree." + guid, ProductId = "com.drugs.app.adfree.subscription.duration1year",
                PurchaseDate = DateTime.UtcNow, ExpirationDate = DateTime.UtcNow.AddYears(1), UserGuid = guid
            };
            SiteServer.MarkPaid(receipt.TransactionId);
            try
            {
                // SaveReceipt validates with SiteServer, which already knows this id as paid, so
                // IsAdFree is set by the time Wait returns.
                TransactionManager.Current.SaveReceipt(receipt).Wait();
                Assert.True(Settings.Current.IsAdFree);
                var tiles = App.View<GridView>(Resource.Id.tilesGrid);
                // Once the app is ad-free, the home tiles drop the Remove Ads tile.
                Assert.True(Phone.WaitFor(() => !App.Rows(tiles).Contains("Remove Ads")));

                Phone.Run(() => home.LoadWebView("/pill"));
                var web = App.Screen<WebActivity>();
                // An ad-free app sets remove_ads to 1 and opens pages through the validation
                // endpoint. The request carries services=adfree and the user guid, and the
                // requested page goes URL-encoded as nexturl.
                Assert.Equal("1", Settings.Current.ContentManager.GetCookieValue("remove_ads"));
                Assert.StartsWith("https://www.medref.example/api/validation/?services=adfree&userguid=standin-android-id", web.CurrentWebView.Url);
                Assert.Contains("nexturl=https%3A%2F%2Fwww.medref.example%2Fpill", web.CurrentWebView.Url);

                // A session cookie followed by a user refresh logs the app in. The refresh then
                // puts the user id 1002 on the local receipt and on the server record; this
                // happens asynchronously, so the local side is polled.
                Settings.Current.ContentManager.AddCookie("bb_sessionhash", "9a8b7c6d5e4f3a2b1c0d9e8f7a6b5c4d", DateTime.Now.AddDays(1), false);
                App.RefreshUser();
                Assert.True(Phone.WaitFor(() => TransactionManager.Current.Receipts.Any(r => r.TransactionId == receipt.TransactionId && r.UserId == 1002)));
                Assert.Equal(1002, (int)SiteServer.Transactions[receipt.TransactionId]["userId"]);
            }
            finally
            {
                // Logging out, removing the server record and forgetting purchases undo the login,
                // the paid receipt and the ad-free state.
                Settings.Current.Logout();
                SiteServer.Transactions.TryRemove(receipt.TransactionId, out _);
                App.ForgetPurchases();
            }
        }

        [Fact]
        public void Analytics_HitsSentOnlyWhenStatsAreShared_AndAlwaysLogged()
        {
            App.Start();
            // Counts are taken relative to the hits already recorded, because Phone.AnalyticsHits
            // is shared with earlier tests.
            var hits = Phone.AnalyticsHits.Count;
            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Print, "label"));
            Assert.Equal(hits + 1, Phone.AnalyticsHits.Count);
            // A hit carries its type, category, action and label in the &t, &ec, &ea and &el
            // fields. The More_Print category splits into 'More' and 'Print'.
            Assert.Equal(("event", "More", "Print", "label"), (Phone.AnalyticsHits.Last()["&t"], Phone.AnalyticsHits.Last()["&ec"], Phone.AnalyticsHits.Last()["&ea"], Phone.AnalyticsHits.Last()["&el"]));

            // With sharing off, neither events nor page views add hits. Both still reach the event
            // log, as 'App Event More:Share:quiet:' and 'App Page Quiet page'.
            Settings.Current.IsSharingStats = false;
            try
            {
                AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Share, "quiet"));
                AnalyticsManager.TrackAppPage("Quiet page");
                Assert.Equal(hits + 1, Phone.AnalyticsHits.Count);
                Assert.Contains(LogManager.Current.EventLogs, l => l.Description == "App Event More:Share:quiet:");
                Assert.Contains(LogManager.Current.EventLogs, l => l.Description == "App Page Quiet page");
            }
            finally { Settings.Current.IsSharingStats = true; }
        }

        [Fact]
        public void Notifications_AMessageIsShownUnlessForTheOtherGroup_OpeningShowsItsPage_AndANewTokenIsKeptSentAndSubscribes()
        {
            App.Start();
            Phone.Notifications.Clear();
            // The app is not ad-free here, so a message on the android_has_adfree topic shows no
            // notification.
            FirebaseMessaging.Deliver(new RemoteMessage("/topics/android_has_adfree", "Ad-free news", "x", null));
            Assert.Empty(Phone.Notifications);

            // A global message with url and summary data is shown as 'title: body (summary)'.
            FirebaseMessaging.Deliver(new RemoteMessage("/topics/global", "Hello", "New on the site",
                new System.Collections.Generic.Dictionary<string, string> { ["url"] = "/aspirin.html", ["summary"] = "Read more" }));
            var shown = Phone.Notifications.Single();
            Assert.Equal("Hello: New on the site (Read more)", shown.ToString());
            // The web screen is closed before the content intent is sent, so the screen checked
            // next is the one the intent opens.
            Phone.Run(() => App.Screen<WebActivity>().PressBack());
            shown.ContentIntent.Send();
            // The relative url from the message data is resolved against the site's base.
            Assert.Equal("https://www.medref.example/aspirin.html", App.Screen<WebActivity>().Url);

            // A data-only message, with no notification part, is still shown.
            Phone.Run(() => App.Screen<WebActivity>().PressBack());
            FirebaseMessaging.Deliver(new RemoteMessage("/topics/global", null, null,
                new System.Collections.Generic.Dictionary<string, string> { ["url"] = "/data-only.html" }));
            Assert.Equal("https://www.medref.example/data-only.html", App.Screen<WebActivity>().Url);

            // On a token refresh, the ad-free flag chooses android_has_adfree over
            // android_has_no_adfree. The global and android topics are subscribed as well.
            Settings.Current.IsAdFree = true;
            try
            {
                App.RefreshUser();
                FirebaseMessaging.RefreshToken("token-" + Guid.NewGuid());
                // The new token is kept in settings as NotificationToken.
                Assert.Equal(FirebaseMessaging.Instance.Token, Settings.Current.NotificationToken);
                Assert.Contains("android_has_adfree", Phone.Topics);
                Assert.DoesNotContain("android_has_no_adfree", Phone.Topics);
                Assert.Contains("global", Phone.Topics);
                Assert.Contains("android", Phone.Topics);
                // The token is sent to SiteServer under the user guid asynchronously, so the test
                // polls for it.
                Assert.True(Phone.WaitFor(() => SiteServer.NotificationTokens.TryGetValue(Settings.Current.UserGuid, out var sent) && sent == Settings.Current.NotificationToken), "token not sent");
            }
            finally { Settings.Current.IsAdFree = false; }
        }
    }
}
