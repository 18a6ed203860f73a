using System;
using System.Linq;
using Android;
using Android.Runtime;
using Android.Widget;
using EltaTo.DataAccessLayer;
using EltaTo.Droid;
using EltaTo.Droid.SearchControllers;
using EltaTo.Managers;
using EltaTo.Models;
using Xunit;
using Resource = EltaTo.Droid.Resource;

namespace EltaTo.Tests
{
    /// <summary>
    /// The app on the Android stand-in, started as the launcher starts it, against the site.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The order matters: the site must be up before the application starts, because the
        /// application fetches its configuration while it initializes. Clearing Config makes the
        /// next read rebuild the built-in configuration, so a configuration loaded by an earlier
        /// test does not carry over.
        /// </summary>
        public static MainActivity Start()
        {
            Site.Up();
            ConfigurationManager.Current.Config = null;
            Phone.Run(() =>
            {
                foreach (var activity in Phone.Activities.ToList()) activity.Finish();
                Phone.Dialog = null;
            });
            Phone.Start(new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer));
            // A twenty-second limit, so an initialization that stalls fails the test instead of
            // hanging it.
            Assert.True(MainApplication.Initialization.Wait(TimeSpan.FromSeconds(20)));
            // LockActivity is accepted as the first screen too, so the MainActivity returned may
            // sit beneath it.
            Assert.True(Phone.WaitFor(() => Phone.Current is MainActivity || Phone.Current is LockActivity));
            return Phone.Activities.OfType<MainActivity>().Last();
        }

        /// <summary>Leaves the device with no receipts and no purchases, as a new install has.</summary>
        public static void ForgetPurchases()
        {
            // Clears both the stored receipts and the in-memory ones, then the product lists.
            // CheckAdFree runs last so that it recomputes ad-free from the emptied receipts.
            EltaTo.DataLayer.LanritroDatabaseAsync.Current.Delete<TransactionReceipt>().Wait();
            TransactionManager.Current.Receipts.Clear();
            EltaTo.Droid.Managers.PurchaseManager.Current.PurchasedProducts.Clear();
            EltaTo.Droid.Managers.PurchaseManager.Current.AvailableProducts = null;
            Settings.Current.CheckAdFree();
        }

        /// <summary>Asks the user API again, after any question already on its way.</summary>
        public static void RefreshUser()
        {
            // Two calls: the first may only wait on a request already in flight, so the second
            // makes sure a fresh answer from the user API arrives. Each call gets ten seconds.
            Assert.True(Settings.Current.UpdateUserInfo().Wait(10000));
            Assert.True(Settings.Current.UpdateUserInfo().Wait(10000));
        }

        public static T Screen<T>() where T : Android.App.Activity
        {
            // The failure message names the screen actually shown, which makes a wrong navigation
            // easy to read.
            Assert.True(Phone.WaitFor(() => Phone.Current is T), $"{typeof(T).Name} is not on screen, {Phone.Current?.GetType().Name} is");
            return (T)Phone.Current;
        }

        /// <summary>
        /// Looks in whatever activity is current now, not in the one a test may be holding.
        /// </summary>
        public static T View<T>(int id) where T : Android.Views.View => Phone.Current.FindViewById<T>(id);

        public static string[] Rows(AdapterView list)
        {
            string[] rows = null;
            // The rows are built inside Phone.Run and handed out through the captured variable.
            Phone.Run(() => rows = Enumerable.Range(0, list.RowCount).Select(i => string.Join(" | ", Texts(list.GetRow(i)))).ToArray());
            return rows;
        }

        static System.Collections.Generic.IEnumerable<string> Texts(Android.Views.View view)
        {
            // Walks the row depth first. Buttons are skipped even though they are TextViews, and
            // empty texts are skipped, so a result row reads as, for example, "Aspirin | Pain
            // reliever, blood thinner".
            if (view is TextView text && !(view is Button) && text.Text != "") yield return text.Text;
            foreach (var child in view.Children)
                foreach (var t in Texts(child)) yield return t;
        }
    }

    public class AppTests
    {
        [Fact]
        public void Start_ReachesHomeWithTheTilesInConsumerOrder()
        {
            Settings.Current.IsProfessional = false;
            Settings.Current.IsProfessionalSet = false;
            var home = App.Start();
            var tiles = App.View<GridView>(Resource.Id.tilesGrid);
            // Labels are stored with "\r\n", so they are rewritten with Environment.NewLine before
            // being compared with the texts the grid shows.
            var expected = Settings.Current.WebApplications.OrderBy(t => t.OrdinalConsumer).Select(t => t.Label.Replace("\r\n", Environment.NewLine));
            Assert.Equal(expected, App.Rows(tiles));
            // The built-in configuration is version 26, as CoreRulesTests shows. Version 30 here
            // therefore proves that Start loaded the server's configuration.
            Assert.Equal(30, ConfigurationManager.Current.Config.Version);
        }

        [Fact]
        public void Search_SuggestionsUnderHeadings_APickOpensItsPageAndIsSaved_AndAnEmptyBoxListsSavedWords()
        {
            // Leaves exactly one saved word with a count of one, so the empty-box list expected
            // later is known.
            UserSearchWordRepository.DeleteAll();
            UserSearchWordRepository.Save(new UserSearchWord { Word = "Ibuprofen", Url = "/ibuprofen.html", Count = 1 });
            var home = App.Start();
            var box = App.View<SearchTextView>(Resource.Id.searchText);

            Phone.Run(() => box.Text = "asp");
            Assert.True(Phone.WaitFor(() => box.Suggestions.RowCount > 0), "no suggestions");
            Assert.Equal(new[] { "Drugs", "Aspirin | Pain reliever, blood thinner", "Aspirin and caffeine | Headache",
                                 "Conditions", "Aspiration pneumonia | Lung infection", "Pill Identifier", "Aspirin 81 mg pill | Round, orange" },
                         App.Rows(box.Suggestions));
            var bold = (Android.Text.SpannableStringBuilder)((EltaTo.Droid.Models.SearchSource)box.Adapter)[1].TitleText;
            // The typed "asp" is bolded over characters 0 to 3 of the first result's title.
            Assert.Equal((0, 3), (bold.Spans[0].Start, bold.Spans[0].End));

            // Headers cannot be picked; a result opens its page and is saved.
            Phone.Run(() => Assert.False(box.PerformItemClick(0)));
            // Row 0 is the "Drugs" heading and row 1 is Aspirin, so row 2 is "Aspirin and
            // caffeine".
            Phone.Run(() => box.PerformItemClick(2));
            var web = App.Screen<WebActivity>();
            Assert.Equal("https://www.medref.example/aspirin-caffeine.html", web.Url);
            var saved = UserSearchWordRepository.Get().Single(w => w.Word == "Aspirin and caffeine");
            Assert.Equal(1, saved.Count);

            Phone.Run(() => web.PressBack());
            App.Screen<MainActivity>();
            Phone.Run(() => box.PerformItemClick(2));
            Phone.Run(() => App.Screen<WebActivity>().PressBack());
            // Picking the same result again raises its count to 2 instead of saving a second
            // entry; Single would throw on a duplicate.
            Assert.Equal(2, UserSearchWordRepository.Get().Single(w => w.Word == "Aspirin and caffeine").Count);

            // An empty box shows the saved words, most used first.
            App.Screen<MainActivity>();
            Phone.Run(() => box.Text = "");
            // The list changes asynchronously, so the test waits for the new first row before
            // comparing.
            Assert.True(Phone.WaitFor(() => App.Rows(box.Suggestions).FirstOrDefault() == "Aspirin and caffeine"));
            // Ordered by count: "Aspirin and caffeine" has 2 and Ibuprofen has 1.
            Assert.Equal(new[] { "Aspirin and caffeine", "Ibuprofen" }, App.Rows(box.Suggestions));

            // Submitting opens the site's search page.
            Phone.Run(() => { box.Text = "aspirin 81"; box.OnEditorAction(); });
            Assert.Equal("https://www.medref.example/search.php?searchterm=aspirin+81", App.Screen<WebActivity>().Url);
        }

        [Fact]
        public void Tiles_TheUpgradeTileOpensUpgrade_AndAPageTileTheWebScreen()
        {
            App.Start();
            var tiles = App.View<GridView>(Resource.Id.tilesGrid);
            var apps = Settings.Current.WebApplications;
            // FindIndex gives a grid position, which assumes the grid shows WebApplications in
            // list order, as the first test checks.
            var upgrade = apps.FindIndex(t => t.SubUrl == EltaTo.Constants.APP_UPGRADE_URL);
            Phone.Run(() => tiles.PerformItemClick(tiles.GetRow(upgrade), upgrade, upgrade));
            // Back returns to the home screen before the next tile is clicked.
            Phone.Run(() => App.Screen<UpgradeActivity>().PressBack());

            var card = apps.FindIndex(t => t.SubUrl == EltaTo.Constants.APP_DISCOUNT_CARD_URL);
            Phone.Run(() => tiles.PerformItemClick(tiles.GetRow(card), card, card));
            Phone.Run(() => App.Screen<DiscountCardActivity>().PressBack());

            var pill = apps.FindIndex(t => t.ID == (int)EltaTo.Constants.TYPE_OF_WEBAPP.PillId);
            Phone.Run(() => tiles.PerformItemClick(tiles.GetRow(pill), pill, pill));
            Assert.Equal("https://www.medref.example/imprints.php", App.Screen<WebActivity>().Url);
        }
    }
}
