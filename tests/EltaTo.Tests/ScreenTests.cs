/*
 * UI tests cover the web screen, settings, the PIN lock, the event log and logout. Each starts at
 * home, opens a screen, acts through Phone.Run and polls with Phone.WaitFor. The helpers open a
 * page or the settings screen and find a settings row, or its switch, by its description text, so
 * tests find rows by label rather than by fixed position. State that tests change is restored in
 * finally blocks, because Settings.Current and the site are shared across tests. This covers
 * sharing stats, saving searches, the PIN, network access and whether the site is reachable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using EltaTo.DataAccessLayer;
using EltaTo.Droid;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.Server;
using Xamarin.Essentials;
using Xunit;
using Resource = EltaTo.Droid.Resource;

namespace EltaTo.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Opens a page from home and returns its WebActivity only after the view has a URL and the
        /// nav bar is showing.
        /// </summary>
        static WebActivity OpenPage(MainActivity home, string url)
        {
            Phone.Run(() => home.LoadWebView(url));
            var web = App.Screen<WebActivity>();
            Assert.True(Phone.WaitFor(() => web.CurrentWebView.Url != null && web.NavBarVisible));
            return web;
        }

        static SettingsActivity OpenSettings(MainActivity home)
        {
            Phone.Run(() => home.SelectMenuItem(Resource.Id.menuSettings));
            return App.Screen<SettingsActivity>();
        }

        /// <summary>
        /// Gives the index of the setting with this description in the adapter's AllSettings list,
        /// or -1 when no setting has that description.
        /// </summary>
        static int Row(string description)
            => ((EltaTo.Droid.Models.SettingsSource)App.View<ListView>(Resource.Id.settingsList).Adapter).AllSettings.FindIndex(s => s.Description == description);

        static SwitchCompat Switch(string description)
        {
            SwitchCompat toggle = null;
            // The row is fetched inside Phone.Run, and the switch found in it is handed out
            // through the captured local.
            Phone.Run(() => toggle = App.View<ListView>(Resource.Id.settingsList).GetRow(Row(description)).FindViewById<SwitchCompat>(Resource.Id.closeActivitySwitch));
            return toggle;
        }

        [Fact]
        public void Web_LoadsWithTheAppCookies_AndRoutesEachKindOfLink()
        {
            var home = App.Start();
            var web = OpenPage(home, "/pill");
            var view = web.CurrentWebView;
            var content = Settings.Current.ContentManager;
            Assert.Equal("https://www.medref.example/pill", view.Url);
            // Every load carries the appsrc and app-version cookies. remove_ads stays unset while
            // the app is not ad-free.
            Assert.Equal("DCUBERA", content.GetCookieValue("appsrc"));
            Assert.True(content.IsAppVersionCookieSetForUrl());
            Assert.Null(content.GetCookieValue("remove_ads"));

            Phone.SentIntents.Clear();
            // A mailto link becomes a send intent with the decoded subject, so 'Hi%20there'
            // arrives as 'Hi there'.
            Phone.Run(() => view.ClickLink("mailto:help@medref.example?subject=Hi%20there"));
            Assert.Equal(Android.Content.Intent.ActionSend, Phone.SentIntents.Last().Action);
            Assert.Equal("Hi there", Phone.SentIntents.Last().GetStringExtra(Android.Content.Intent.ExtraSubject));

            Phone.Run(() => view.ClickLink("https://www.medref.example/forum/thread"));
            Phone.Run(() => view.ClickLink("https://other.example/page"));
            // Forum pages and pages on other hosts are both handed out as intents carrying their
            // URL. Skip(1) passes over the send intent from the mailto link.
            Assert.Equal(new[] { "https://www.medref.example/forum/thread", "https://other.example/page" },
                         Phone.SentIntents.Skip(1).Select(i => i.Data.ToString()));

            // Authorize links start the web authenticator with the same URL instead of loading in
            // the view. The earlier result is cleared first.
            WebAuthenticator.Result = null;
            Phone.Run(() => view.ClickLink("https://www.medref.example/account/authorize?provider=g"));
            Assert.True(Phone.WaitFor(() => WebAuthenticator.LastOptions?.Url.ToString() == "https://www.medref.example/account/authorize?provider=g"));

            Phone.Run(() => view.ClickLink("https://www.medref.example/drugs.html"));
            // Ordinary site pages load in the view itself, and the back menu item returns to the
            // previous page.
            Assert.True(Phone.WaitFor(() => view.Url == "https://www.medref.example/drugs.html"));
            Phone.Run(() => web.SelectMenuItem(Resource.Id.menu_back));
            Assert.True(Phone.WaitFor(() => view.Url == "https://www.medref.example/pill"));

            // A page that sets no share url leaves the page's own.
            Phone.Run(() => view.CallInterface("eltaToMessageHandlers", "SetShareUrl"));
            // SetShareUrl called with no argument leaves ShareUrl equal to the current page URL.
            Assert.Equal(view.Url, ((EltaTo.Droid.WebControllers.GalmerexWebView)view).ShareUrl);

            Phone.Run(() => web.SelectMenuItem(Resource.Id.menu_print));
            // Printing queues a job named after the page URL.
            Assert.Equal("https://www.medref.example/pill", Phone.PrintJobs.Last());

            // A memory warning is logged and dispatched to the page when the configuration enables it.
            Phone.Run(() => web.SendTrimMemory(TrimMemory.RunningLow));
            // RunningLow is logged as 'Did Receive Memory Warning RunningLow'. The configured
            // memory-warning event name appears in the JavaScript sent to the page.
            Assert.Contains(view.JavascriptCalls, js => js.Contains(ConfigurationManager.Current.Config.Events.MemoryWarningEvent));
            Assert.Contains(LogManager.Current.EventLogs, l => l.Description == "Did Receive Memory Warning RunningLow");
        }

        [Fact]
        public void Web_OfflineShowsTheOfflinePage_AndRetryReloadsTheFailedPage()
        {
            var home = App.Start();
            var web = OpenPage(home, "/pill");
            // With no network, following a link falls back to the bundled offline page, and
            // FailedUrl keeps the link's target.
            Connectivity.NetworkAccess = NetworkAccess.None;
            try
            {
                Phone.Run(() => web.CurrentWebView.ClickLink("https://www.medref.example/interactions.html"));
                Assert.True(Phone.WaitFor(() => web.CurrentWebView.Url == "file:///android_asset/offline.html"));
                Assert.Equal("https://www.medref.example/interactions.html", web.FailedUrl);
            }
            finally { Connectivity.NetworkAccess = NetworkAccess.Internet; }

            // After the network returns, Retry from the page's script interface reloads FailedUrl.
            Phone.Run(() => web.CurrentWebView.CallInterface("eltaToMessageHandlers", "Retry"));
            Assert.True(Phone.WaitFor(() => web.CurrentWebView.Url == "https://www.medref.example/interactions.html"));
        }

        [Fact]
        public async Task Settings_ASwitchIsKept_AndSavedSearchesOffDeletesTheWords()
        {
            var home = App.Start();
            OpenSettings(home);
            try
            {
                Phone.Run(() => Switch("Share statistics").PerformClick());
                // The switch writes false to the persisted settings store under the IsSharingStats
                // key.
                Assert.False(Plugin.Settings.CrossSettings.Current.GetValueOrDefault("IsSharingStats", true));

                // A saved word must disappear once saving history is turned off. The deletion
                // happens asynchronously, so the test polls for it.
                UserSearchWordRepository.Save(new UserSearchWord { Word = "Aspirin", Count = 1 });
                Phone.Run(() => Switch("Save search history").PerformClick());
                Assert.False(Settings.Current.IsSavingSearch);
                Assert.True(Phone.WaitFor(() => !UserSearchWordRepository.Get().Any()));

                // Opened again, the screen shows what was kept.
                Phone.Run(() => Phone.Current.PressBack());
                // Reopening the screen checks that the switches are built from the stored values
                // and not carried over from the old screen.
                OpenSettings(App.Screen<MainActivity>());
                Assert.False(Switch("Share statistics").Checked);
                Assert.True(Switch("Keep me logged in").Checked);
            }
            finally
            {
                Settings.Current.IsSharingStats = true;
                Settings.Current.IsSavingSearch = true;
            }
        }

        [Fact]
        public void Settings_SendLogs_SentAndNotSent_AndALoginRowRefusedWhenLoggedOut()
        {
            var home = App.Start();
            var settings = OpenSettings(home);
            var list = App.View<ListView>(Resource.Id.settingsList);
            var sendLogs = Row("Send logs");

            void SendLogs(string reference)
            {
                // Clicks the Send logs row and checks that the sending dialog opened. It then
                // types the reference into the dialog's first EditText child and confirms.
                Phone.Run(() => list.PerformItemClick(null, sendLogs, sendLogs));
                Assert.Equal(settings.GetString(Resource.String.sendingLogs), Phone.Dialog.Title);
                Phone.Run(() => { ((EditText)((LinearLayout)Phone.Dialog.View).Children.First()).Text = reference; Phone.Dialog.Tap("positive"); });
            }

            SendLogs("REF-42");
            Assert.True(Phone.WaitFor(() => Phone.Dialog?.Message == settings.GetString(Resource.String.logsSent)));
            // The reference reaches the posted summary as 'Reference: REF-42'.
            Assert.Contains("Reference: REF-42", (string)SiteServer.Logs.Last()["summary"]);

            Site.Down();
            try
            {
                // The earlier result dialog is dismissed first. With the site unreachable, the
                // same steps end with the not-sent message.
                Phone.Run(() => Phone.Dialog.Tap("neutral"));
                SendLogs("REF-43");
                Assert.True(Phone.WaitFor(() => Phone.Dialog?.Message == settings.GetString(Resource.String.logsNotSent)));
            }
            finally { Site.Up(); }

            var account = Row("My account");
            // While logged out, My account shows the notPermitted dialog, and settings stays the
            // current screen.
            Phone.Run(() => list.PerformItemClick(null, account, account));
            Assert.Equal(settings.GetString(Resource.String.notPermitted), Phone.Dialog.Title);
            Assert.Same(settings, Phone.Current);
        }

        [Fact]
        public void Pin_SetFromTheSwitch_WrongPinRefused_RightPinTurnsItOff_AndTheAppAsksForIt()
        {
            var home = App.Start();
            OpenSettings(home);
            try
            {
                // Turning the switch on opens the lock screen to choose a PIN.
                Phone.Run(() => Switch("PIN protection").PerformClick());
                var lockScreen = App.Screen<LockActivity>();
                // '-123' is refused with pinInvalid, and the lock screen stays open.
                Phone.Run(() => { App.View<EditText>(Resource.Id.pinText).Text = "-123"; App.View<EditText>(Resource.Id.pinText).OnEditorAction(); });
                Assert.Same(lockScreen, Phone.Current);
                Assert.Equal(lockScreen.GetString(Resource.String.pinInvalid), App.View<TextView>(Resource.Id.lockMessage).Text);
                // '2468' is stored as the PIN and returns to settings with the switch on.
                Phone.Run(() => { App.View<EditText>(Resource.Id.pinText).Text = "2468"; App.View<EditText>(Resource.Id.pinText).OnEditorAction(); });
                App.Screen<SettingsActivity>();
                Assert.Equal("2468", Settings.Current.PinValue);
                Assert.True(Switch("PIN protection").Checked);

                // The next start asks for the PIN before home is used.
                GalmerexActivity.IsUnlocked = false;
                App.Start();
                Assert.True(Phone.WaitFor(() => Phone.Current is LockActivity));
                Phone.Run(() => Phone.Current.PressBack());
                Assert.IsType<LockActivity>(Phone.Current);
                Phone.Run(() => { App.View<EditText>(Resource.Id.pinText).Text = "2468"; App.View<Button>(Resource.Id.btnUnlock).PerformClick(); });
                OpenSettings(App.Screen<MainActivity>());

                // Turning it off asks for the PIN; a wrong one is refused.
                Phone.Run(() => Switch("PIN protection").PerformClick());
                Phone.Run(() => Phone.Dialog.Tap("positive"));
                App.Screen<LockActivity>();
                Phone.Run(() => { App.View<EditText>(Resource.Id.pinText).Text = "1111"; App.View<Button>(Resource.Id.btnUnlock).PerformClick(); });
                Assert.IsType<LockActivity>(Phone.Current);
                Assert.Equal(Phone.Current.GetString(Resource.String.pinWrong), App.View<TextView>(Resource.Id.lockMessage).Text);
                Phone.Run(() => { App.View<EditText>(Resource.Id.pinText).Text = "2468"; App.View<Button>(Resource.Id.btnUnlock).PerformClick(); });
                App.Screen<SettingsActivity>();
                Assert.False(Settings.Current.IsPinProtected);
                Assert.False(Switch("PIN protection").Checked);
            }
            finally { Settings.Current.PinValue = ""; }
        }

        [Fact]
        public async Task Log_KeepsTheLast70_IsSavedAfterTheDelay_AndRestoredAtTheNextStart()
        {
            App.Start();
            // Eighty entries go into a log capped at 70, so entries 0 to 9 are dropped and entry
            // 79 comes last.
            for (var i = 0; i < 80; i++) LogManager.Current.Log("entry " + i);
            Assert.Equal(70, LogManager.Current.EventLogs.Count);
            Assert.Equal("entry 79", LogManager.Current.EventLogs.Last().Description);

            var path = LogManager.Current.LogPath;
            // The log is saved after a delay, so the file is polled for up to 15000 ms.
            Assert.True(Phone.WaitFor(() => (FileManager.Current.Service.Get(path) ?? "").Contains("entry 79"), 15000), "log not saved");

            // The next run of the app restores the saved log ahead of its own entries.
            var next = (LogManager)Activator.CreateInstance(typeof(LogManager), nonPublic: true);
            next.Log("next run");
            next.RestoreLog();
            Assert.Equal("entry 79", next.EventLogs.Reverse().Skip(1).First().Description);
            Assert.Equal("next run", next.EventLogs.Last().Description);

            // One entry logged while the log is saved is itself saved after the delay.
            next.Log("after restore");
            // Logging after a restore schedules another delayed save.
            Assert.True(Phone.WaitFor(() => (FileManager.Current.Service.Get(path) ?? "").Contains("after restore"), 15000), "entry not saved");
        }

        [Fact]
        public void Logout_ClearsCookiesAndSession_AndSetsHadLoggedIn()
        {
            var home = App.Start();
            var content = Settings.Current.ContentManager;
            // A session cookie followed by a user refresh logs the app in.
            content.AddCookie("bb_sessionhash", "3f1c9a7e5b2d4c6a8e0f1a2b3c4d5e6f", DateTime.Now.AddDays(1), false);
            App.RefreshUser();
            Assert.True(Settings.Current.IsLoggedIn);

            var settings = OpenSettings(home);
            var logout = Row("Log out");
            // Log out clears the login and removes the session cookie. It also sets hadloggedin to
            // 1, empties the API's session hash and shows the loginOff message.
            Phone.Run(() => App.View<ListView>(Resource.Id.settingsList).PerformItemClick(null, logout, logout));
            Assert.Equal(settings.GetString(Resource.String.loginOff), Phone.Dialog.Message);
            Assert.False(Settings.Current.IsLoggedIn);
            Assert.Null(content.GetCookieValue("bb_sessionhash"));
            Assert.Equal("1", content.GetCookieValue("hadloggedin"));
            Assert.Equal("", EltaTo.WebApi.BaseApi.Current.SessionHashCookie ?? "");

            // Dismissing the dialog returns to the home screen.
            Phone.Run(() => Phone.Dialog.Tap("neutral"));
            App.Screen<MainActivity>();
        }
    }
}
