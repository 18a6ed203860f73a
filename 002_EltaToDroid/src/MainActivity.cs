/*
 * Runs the home screen. OnCreate binds the tile grid and the search box to their adapters,
 * subscribes to settings changes and opens any url passed in the starting intent. Tile taps,
 * chosen suggestions, typed searches and the settings screen's reply all end in LoadWebView, which
 * picks the screen to start. OnResume reloads the saved search words into the search adapter, and
 * OnDestroy removes each of the four handlers that OnCreate added.
 */
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using EltaTo.Analytics;
using EltaTo.DataAccessLayer;
using EltaTo.Droid.Models;
using EltaTo.Droid.SearchControllers;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;

namespace EltaTo.Droid
{
    /// <summary>
    /// Home: the tiles and the search box. Pages open as SettingsActivity.LoadWebView routes them,
    /// as do the url and notificationurl extras and the url that the settings screen returns.
    /// </summary>
    [Activity(Label = "EltaTo", Theme = "@style/MyTheme")]
    public class MainActivity : GalmerexActivity
    {
        /// <summary>
        /// Request code that OnActivityResult checks to recognise the settings screen's reply.
        /// </summary>
        private const int SETTINGS_REQUEST = 1;

        private GridView _tilesGrid;
        private TilesSource _tilesSource;
        private SearchTextView _searchText;
        private SearchSource _searchSource;

        public override string ScreenName => AnalyticPage.Home;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.main);

            _tilesGrid = FindViewById<GridView>(Resource.Id.tilesGrid);
            // The adapter is kept in a field so that tile clicks can index it and settings changes
            // can refresh it.
            _tilesGrid.Adapter = _tilesSource = new TilesSource(this);
            _tilesGrid.ItemClick += Tile_Click;

            _searchText = FindViewById<SearchTextView>(Resource.Id.searchText);
            _searchText.Spinner = FindViewById<ProgressBar>(Resource.Id.searchSpinner);
            _searchText.Adapter = _searchSource = new SearchSource();
            _searchText.ImeOptions = ImeAction.Search;
            _searchText.ItemClick += Search_ItemClick;
            _searchText.EditorAction += Search_EditorAction;

            // From here until OnDestroy, every settings change reaches this activity, even while
            // another screen is in front.
            Settings.Current.PropertyChanged += Settings_PropertyChanged;

            // notificationurl wins when both extras are present. An empty value opens nothing.
            var url = Intent.GetStringExtra("notificationurl") ?? Intent.GetStringExtra("url");
            if (!url.IsEmpty())
            {
                LoadWebView(url);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Reloaded on each resume, so a word saved when a suggestion was chosen is there when
            // the user comes back from the page it opened.
            _searchSource.SavedSearchWords = UserSearchWordRepository.Get().ToList();
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Changing either flag resets the web applications. If that reset raises a
                // WebApplications change, the next case refreshes the tiles.
                case nameof(Settings.IsProfessional):
                case nameof(Settings.IsAdFree):
                    Settings.Current.ResetWebApplications();
                    break;
                case nameof(Settings.WebApplications):
                    _tilesSource?.Refresh();
                    break;
            }
        }

        private void Tile_Click(object sender, AdapterView.ItemClickEventArgs e)
        {
            var tile = _tilesSource[e.Position];
            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Tile, tile.CleanLabel));
            LoadWebView(tile.SubUrl);
        }

        private void Search_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var result = _searchSource[e.Position];
            // Headers and empty positions are ignored, so nothing is tracked or opened for them.
            if (result == null || result.IsHeader)
            {
                return;
            }

            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Search_Selected, result.Title));
            if (Settings.Current.IsSavingSearch)
            {
                // The saved word is matched by title, not by url. A match is updated in place;
                // otherwise a new word takes the result's title and url. In both cases Count goes
                // up by one before saving.
                var word = UserSearchWordRepository.Get().FirstOrDefault(item => item.Word == result.Title)
                           ?? new UserSearchWord { Word = result.Title, Url = result.Url };
                word.Count++;
                UserSearchWordRepository.Save(word);
            }

            HideKeyboard(_searchText);
            LoadWebView(result.Url);
        }

        private void Search_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            var text = _searchText.Text;
            // Only the Search action with non-blank text opens a page. Any other action, or text
            // such as three spaces, leaves Handled false, so the default handling goes on.
            if (e.ActionId != ImeAction.Search || text.IsEmpty() || text.Trim().IsEmpty())
            {
                e.Handled = false;
                return;
            }

            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Search_Entered, text));
            HideKeyboard(_searchText);
            // The typed text goes through untrimmed. Building the search page address is left to
            // WebApplication.GetSearchPageUrl.
            LoadWebView(WebApplication.GetSearchPageUrl(text));
            e.Handled = true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.home_options, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menuSettings)
            {
                AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.TopBar_Settings));
                // Started for a result, so that a url picked in settings comes back through
                // OnActivityResult.
                StartActivityForResult(new Intent(this, typeof(SettingsActivity)), SETTINGS_REQUEST);
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == SETTINGS_REQUEST && resultCode == Result.Ok)
            {
                // data can be null here, so the url is read with ?. and the empty check is left to
                // LoadWebView. A cancelled or unknown reply opens nothing.
                LoadWebView(data?.GetStringExtra("url"));
            }
        }

        /// <summary>
        /// The upgrade and discount card urls open their screens; any other opens the web screen.
        /// </summary>
        public void LoadWebView(string url)
        {
            // Ending here on an empty url lets callers pass an extra or a reply without checking
            // it first.
            if (url.IsEmpty())
            {
                return;
            }

            Intent intent;
            switch (url)
            {
                // Matched by exact string, so the native screens open only for these exact
                // constants. Any other url, even one with extra query text, goes to WebActivity.
                case EltaTo.Constants.APP_UPGRADE_URL:
                    intent = new Intent(this, typeof(UpgradeActivity));
                    break;

                case EltaTo.Constants.APP_DISCOUNT_CARD_URL:
                    intent = new Intent(this, typeof(DiscountCardActivity));
                    break;

                default:
                    intent = new Intent(this, typeof(WebActivity));
                    // Only the web screen gets a url extra, holding the value returned by
                    // WebApplication.GetUrl. The upgrade and discount card screens are started
                    // with no extras.
                    intent.PutExtra("url", WebApplication.GetUrl(url));
                    break;
            }
            StartActivity(intent);
        }

        protected override void OnDestroy()
        {
            // This is the only handler here that sits on an object outside this screen's own views
            // and adapters.
            Settings.Current.PropertyChanged -= Settings_PropertyChanged;
            _tilesGrid.ItemClick -= Tile_Click;
            _searchText.ItemClick -= Search_ItemClick;
            _searchText.EditorAction -= Search_EditorAction;
            // The search view and its adapter are destroyed only after their handlers are removed,
            // and before base.OnDestroy.
            _searchText.Destroy();
            _searchSource.Destroy();
            base.OnDestroy();
        }
    }
}
