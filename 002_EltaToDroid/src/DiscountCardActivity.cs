/*
 * Runs a screen with a discount-card panel and a pharmacy finder. Searches start from a typed
 * postal code, the device location, or a tap on the map, and each calls the web API through
 * Pharmacy. Every search result reaches UpdatePharmacies, which feeds the list adapter and draws
 * one map marker per result. Each marker is tagged with its zero-based result index. Because the
 * list shows a status row first, list positions and marker tags differ by one, and the list-click
 * and marker-click handlers convert between them to keep both views in sync. The map is only drawn
 * after the asynchronous OnMapReady callback has supplied _map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.WebKit;
using EltaTo.Analytics;
using EltaTo.Droid.Models;
using EltaTo.Extensions;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.WebApi;

namespace EltaTo.Droid
{
    /// <summary>
    /// Listing orientation and screen size in ConfigurationChanges stops the activity being
    /// recreated on rotation, so the fields and map survive and OnConfigurationChanged handles the
    /// change instead.
    /// </summary>
    [Activity(Label = "Discount Card", Theme = "@style/MyTheme.Web", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class DiscountCardActivity : GalmerexActivity, ILocationListener, IOnMapReadyCallback
    {
        /// <summary>
        /// This request code links RequestPermissions in GetLocationPermission to the matching case
        /// in OnRequestPermissionsResult.
        /// </summary>
        private const int RequestLocationId = 0;
        
        private Button _expandCard;
        /// <summary>
        /// This second expand button opens the same card panel from the map screen and shares
        /// ExpandCard_Click with _expandCard.
        /// </summary>
        private Button _expandDCardMap;
        private Button _collapseCard;
        private Button _findLocation;
        
        private Button _buttonMapMinMax;
        private Button _printDiscountCard;
        private Button _buttonFindLocation;
        
        private RelativeLayout _aboutDiscountCardLayout;
        private RelativeLayout _mapLayout;
        /// <summary>
        /// These are the top and bottom parts of the map screen, sized by LinearLayout weights that
        /// ButtonMapMinMax_Click swaps.
        /// </summary>
        private RelativeLayout _mapTopLayout;
        private RelativeLayout _mapBottomLayout;
        private RelativeLayout _landingLayout;
        
        private ProgressBar _spinner;
        private WebView _aboutDiscountCardView;
        
        private TextView _findPharmacyText;
        
        private EditText _findZipText;
        /// <summary>
        /// This is the postal-code box shown on the map screen; it shares FindZipText_Search with
        /// _findZipText.
        /// </summary>
        private EditText _findZipTextMap;
        
        private PharmaciesSource _sourceAdapter;
        private ListView _pharmacyListView;
        
        /// <summary>
        /// This is set only when a location fix is first requested, so it can still be null in
        /// OnPause.
        /// </summary>
        private LocationManager _locMgr;
        private SupportMapFragment _mapFragment;
        private GoogleMap _map;
        /// <summary>
        /// This marker options object for the search-centre icon is built once and then given a new
        /// position for each result set.
        /// </summary>
        private MarkerOptions _locationMarkerOption;
        /// <summary>
        /// This list holds the markers of the current result set; each marker's Tag is its
        /// zero-based result index.
        /// </summary>
        private List<Marker> _markers;
        
        /// <summary>
        /// This holds the map view's layout height captured the first time the map is maximised;
        /// zero means it has not been captured yet.
        /// </summary>
        private int MapMinimumHeight { get; set; }
        private bool _isMapMaximised;
        
        public override string ScreenName => "Discount Card";

        /// <summary>
        /// Both location permissions are requested together, but GetLocationPermission checks only
        /// the fine one.
        /// </summary>
        private readonly string[] PermissionsLocation =
        {
            Android.Manifest.Permission.AccessCoarseLocation,
            Android.Manifest.Permission.AccessFineLocation
        };

        #region Lifecycle

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.DiscountCardView);
            
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            if (toolbar != null)
            {
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                toolbar.SetNavigationIcon(Resource.Drawable.back_btn_ico_state);
            }

            _landingLayout = FindViewById<RelativeLayout>(Resource.Id.DiscountCardLandingLayout);

            _expandCard = FindViewById<Button>(Resource.Id.ExpandCard);
            _expandCard.Click += ExpandCard_Click;
            
            _expandDCardMap = FindViewById<Button>(Resource.Id.ExpandDCardMapButton);
            _expandDCardMap.Click += ExpandCard_Click;

            _collapseCard = FindViewById<Button>(Resource.Id.CollapseCard);
            _collapseCard.Click += CollapseCard_Click;

            _findLocation = FindViewById<Button>(Resource.Id.FindLocation);
            _findLocation.Click += FindLocation_Click;
            
            _findZipText = FindViewById<EditText>(Resource.Id.FindZipText);
            _findZipText.ImeOptions = ImeAction.Search;
            _findZipText.EditorAction += FindZipText_Search;
            
            _findZipTextMap = FindViewById<EditText>(Resource.Id.FindZipTextMap);
            _findZipTextMap.ImeOptions = ImeAction.Search;
            _findZipTextMap.EditorAction += FindZipText_Search;

            _findPharmacyText = FindViewById<TextView>(Resource.Id.FindPharmacyText);
            
            _aboutDiscountCardLayout = FindViewById<RelativeLayout>(Resource.Id.AboutDiscountCardLayout);
            _aboutDiscountCardLayout.Visibility = ViewStates.Invisible;
            
            // Forcing dark mode is attempted only when the WebView supports it, and any exception
            // is swallowed so the card page still loads with its default look.
            _aboutDiscountCardView = FindViewById<WebView>(Resource.Id.AboutDiscountCardView);
            try
            {
                if (WebViewFeature.IsFeatureSupported(WebViewFeature.ForceDark))
                {
                    if (Xamarin.Essentials.AppInfo.RequestedTheme == Xamarin.Essentials.AppTheme.Dark)
                    { 
                        WebSettingsCompat.SetForceDark(_aboutDiscountCardView.Settings, WebSettingsCompat.ForceDarkOn); 
                    } 
                }
                if (WebViewFeature.IsFeatureSupported(WebViewFeature.ForceDarkStrategy))
                { 
                    WebSettingsCompat.SetForceDarkStrategy(_aboutDiscountCardView.Settings, WebSettingsCompat.DarkStrategyPreferWebThemeOverUserAgentDarkening); 
                }
            }
            catch (Exception) { }
            // The card page comes from the app's bundled assets, and the print handler reuses this
            // same WebView as its print source.
            _aboutDiscountCardView.LoadUrl("file:///android_asset/discountCard.html");
            
            _mapLayout = FindViewById<RelativeLayout>(Resource.Id.MapLayout);
            _mapLayout.Visibility = ViewStates.Invisible;
            
            _mapTopLayout = FindViewById<RelativeLayout>(Resource.Id.MapTopLayout);
            _mapBottomLayout = FindViewById<RelativeLayout>(Resource.Id.MapBottomLayout);
            
            _pharmacyListView = FindViewById<ListView>(Resource.Id.PharmacyListView);

            // The adapter is kept in a field so UpdatePharmacies can push results into it and
            // Map_MarkerClick can read its Count.
            _pharmacyListView.Adapter = _sourceAdapter = new PharmaciesSource(this);
            _pharmacyListView.ItemClick += PharmacyListView_ItemClick;
            
            _buttonMapMinMax = FindViewById<Button>(Resource.Id.ButtonMapMinMax);
            _buttonMapMinMax.Click += ButtonMapMinMax_Click;
            
            _buttonFindLocation = FindViewById<Button>(Resource.Id.ButtonFindLocation);
            _buttonFindLocation.Click += FindLocation_Click;
            
            _printDiscountCard = FindViewById<Button>(Resource.Id.PrintDiscountCard);
            _printDiscountCard.Click += PrintDiscountCard_Click;
                
            _spinner = FindViewById<ProgressBar>(Resource.Id.Spinner);

            _mapFragment = SupportFragmentManager.FindFragmentById(Resource.Id.MapView) as SupportMapFragment;
            // The map loads asynchronously; until OnMapReady runs, _map is null and
            // UpdatePharmacies updates only the list.
            _mapFragment.GetMapAsync(this);
        }

        /// <summary>
        /// Prints the card page that is already loaded in the WebView.
        /// </summary>
        private void PrintDiscountCard_Click(object sender, EventArgs e)
        {
            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Print));

            var printManager = (PrintManager) GetSystemService(PrintService);
            var documentAdapter = new GalmerexPrintDocumentAdapter(_aboutDiscountCardView, null);

            // The print job is named after the page title, with a fixed name as the fallback when
            // the page has no title.
            var jobName = _aboutDiscountCardView.Title;
            if (jobName.IsEmpty())
            {
                jobName = "Medinova Discount Card";
            }
            
            printManager.Print(jobName, documentAdapter, null);
        }

        /// <summary>
        /// Toggles the map between two sizes by changing the weights of its two parts: 5 to 0 gives
        /// the whole area to the map, and 2 to 3 restores the split with the list.
        /// </summary>
        private void ButtonMapMinMax_Click(object sender, EventArgs e)
        {
            _isMapMaximised = !_isMapMaximised;

            View mapSource = _mapFragment.View;
            if (_isMapMaximised)
            {
                if (MapMinimumHeight == 0)
                {
                    MapMinimumHeight = mapSource.LayoutParameters.Height;
                }
                _buttonMapMinMax.SetBackgroundResource(Resource.Drawable.map_min);
                ((LinearLayout.LayoutParams)_mapTopLayout.LayoutParameters).Weight = 5;
                ((LinearLayout.LayoutParams)_mapBottomLayout.LayoutParameters).Weight = 0;
            }
            else
            {
                _buttonMapMinMax.SetBackgroundResource(Resource.Drawable.map_max);
                ((LinearLayout.LayoutParams)_mapTopLayout.LayoutParameters).Weight = 2;
                ((LinearLayout.LayoutParams)_mapBottomLayout.LayoutParameters).Weight = 3;
            }
            // Changing the weights has no effect until a new layout pass is requested.
            mapSource.RequestLayout();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Stops any pending single location request, so no fix is delivered to a paused
            // activity.
            _locMgr?.RemoveUpdates(this);
        }

        private void PharmacyListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Position 0 is the status row, so list position 3 maps to the marker tagged 2. The
            // status row itself gives -1, which matches no marker.
            var index = e.Position - 1;
            if (_markers != null)
            {
                var maker = _markers.Find(item => item.Tag.ToNullInt() == index);
                if (maker != null)
                {
                    SetMarkerOpen(maker, true);
                    maker.ShowInfoWindow();
                    _map.AnimateCamera(CameraUpdateFactory.NewLatLng(maker.Position));
                }
            }
        }

        /// <summary>
        /// Both postal-code boxes share this handler; sender tells which box fired, so its text is
        /// read and its keyboard is hidden.
        /// </summary>
        private async void FindZipText_Search(object sender, TextView.EditorActionEventArgs e)
        {
            var handled = false;

            var editText = (EditText) sender;
            var postalCode = editText.Text;
            var iPostalCode = editText.Text.ToInt();
            // When ToInt gives zero or less, the action is left unhandled and no search is made.
            if (iPostalCode <= 0)
            {
                e.Handled = handled;
                return;
            }

            if (e.ActionId == ImeAction.Search)
            {
                _spinner.Visibility = ViewStates.Visible;

                AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Search_Pharmacy_Entered, postalCode));

                // The marker list is reset before the await, so marker and list clicks made during
                // the request find no stale markers.
                _markers = new List<Marker>();

                // ShowMap runs only after the response arrives, so on the first search the map
                // slides in already holding the results.
                var searchResponse = new PharmacySearchResponse(await Pharmacy.FindByZipAsync(iPostalCode));
                ShowMap();
                UpdatePharmacies(searchResponse);

                handled = true;

                HideKeyboard(editText);
            }

            e.Handled = handled;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            switch (requestCode)
            {
                case RequestLocationId:
                    {
                        // The request asks for both location permissions, but only the first
                        // result is checked; an interrupted request gives none, which counts as denied.
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            FindLocation();
                        }
                        else
                        {
                            Toast.MakeText(this, "Location permission is denied. Please enable location permission if you want to find your position.", ToastLength.Long).Show();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared by the landing-page and map-screen location buttons; the map is shown first so
        /// the results have somewhere to appear.
        /// </summary>
        private void FindLocation_Click(object sender, EventArgs e)
        {
            ShowMap();
            
            // Before API level 23 location permission is granted at install time, so the fix can
            // be requested directly.
            if ((int) Build.VERSION.SdkInt < 23) 
            {
                FindLocation();
            }
            else 
            {
                GetLocationPermission();
            }
        }

        private void GetLocationPermission()
        {
            // If fine location is already granted, the fix is requested immediately; otherwise the
            // runtime request's answer comes back through OnRequestPermissionsResult.
            if ((int) CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation)
                == (int) Permission.Granted)
            {
                FindLocation();
            }
            else
            {
                // When the system says a rationale should be shown, a toast is displayed instead
                // of asking again.
                if (ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
                {
                    Toast.MakeText(this, "GPS is currently disabled or does not exist. Please enable GPS if you want to find your position.", ToastLength.Long).Show();
                }
                else
                {
                    RequestPermissions(PermissionsLocation, RequestLocationId);
                }
            }
        }

        /// <summary>
        /// Chooses GPS when the device has it and it is enabled, otherwise falls back to the
        /// network provider. If the provider chosen that way is also disabled, only a toast is
        /// shown.
        /// </summary>
        private void FindLocation()
        {
            _locMgr = GetSystemService(LocationService) as LocationManager;
            var provider = LocationManager.GpsProvider;
            if (!_locMgr.AllProviders.Contains(provider) || !_locMgr.IsProviderEnabled(provider))
            {
                provider = LocationManager.NetworkProvider;
            }
            if (_locMgr.IsProviderEnabled(provider))
            {
                _spinner.Visibility = ViewStates.Visible;
                // A null looper delivers the single fix to OnLocationChanged on the calling
                // thread's looper, which here is the UI thread.
                _locMgr.RequestSingleUpdate(provider, this, null);
            }
            else
            {
                Toast.MakeText(this, "GPS is currently disabled or does not exist. Please enable GPS if you want to find your position.", ToastLength.Long).Show();
            }
        }

        private void CollapseCard_Click(object sender, EventArgs e)
        {
            ShowLayout(_aboutDiscountCardLayout, false);
        }

        private void ExpandCard_Click(object sender, EventArgs e)
        {
            ShowLayout(_aboutDiscountCardLayout, true);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        /// <summary>
        /// Back is routed through CloseActivity so it plays the same exit animation as the
        /// toolbar's home button.
        /// </summary>
        public override void OnBackPressed()
        {
            CloseActivity();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    {
                        AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Navigation_Back));
                        CloseActivity();
                    }

                    return true;
                case Resource.Id.menuSettings:
                    {
                        AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.TopBar_Settings));
                        var intent = new Intent(this, typeof(SettingsActivity));
                        StartActivityForResult(intent, 1);
                    }
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Hides the prompt text in landscape to free vertical space, since rotation no longer
        /// rebuilds the layout.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                _findPharmacyText.Visibility = ViewStates.Invisible;
            }
            else
            {
                _findPharmacyText.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// OverridePendingTransition is called right after Finish so the exit uses the slide-out
        /// animation.
        /// </summary>
        public void CloseActivity()
        {
            Finish();
            OverridePendingTransition(Resource.Animation.slide_out_right, Resource.Animation.remain);
        }

        /// <summary>
        /// Detaches every handler attached in OnCreate and OnMapReady before disposing the map,
        /// fragment and adapter, so no callback reaches the destroyed activity.
        /// </summary>
        protected override void OnDestroy()
        {
            _markers = null;
            _locationMarkerOption = null;

            if (_map != null)
            {
                _map.InfoWindowClose -= Map_InfoWindowClose;
                _map.MarkerClick -= Map_MarkerClick;
                _map.MapClick -= Map_MapClick;
            }
            _map?.Dispose();
            _map = null;
            _mapFragment?.Dispose();
            _mapFragment = null;
            
            _expandCard.Click -= ExpandCard_Click;
            _expandDCardMap.Click -= ExpandCard_Click;
            _collapseCard.Click -= CollapseCard_Click;
            _findLocation.Click -= FindLocation_Click;
            _findZipText.EditorAction -= FindZipText_Search;
            _findZipTextMap.EditorAction -= FindZipText_Search;
            _pharmacyListView.ItemClick -= PharmacyListView_ItemClick;
            _buttonMapMinMax.Click -= ButtonMapMinMax_Click;
            _buttonFindLocation.Click -= FindLocation_Click;
            _printDiscountCard.Click -= PrintDiscountCard_Click;
            _sourceAdapter?.Destroy();
            _sourceAdapter?.Dispose();
            _sourceAdapter = null;
            _spinner = null;
            base.OnDestroy();
        }

        #endregion

        /// <summary>
        /// The IsMapVisible guard means the slide-in, the re-centre tip toast and hiding the
        /// landing view happen only on the first call.
        /// </summary>
        private void ShowMap()
        {
            if (!IsMapVisible)
            {
                ShowLayout(_mapLayout, true);
                IsMapVisible = true;
                Toast.MakeText(this, "You can re-center the search location by single tapping on the map", ToastLength.Long).Show();
                HideLandingLayout();
            }
        }

        /// <summary>
        /// To show a panel, it is moved down by its own height and then animated up into place. To
        /// hide it, it is animated down and made invisible only when the animation ends, so it
        /// stays visible while it moves.
        /// </summary>
        private void ShowLayout(RelativeLayout layout, bool show)
        {
            if (show)
            {
                layout.TranslationY = layout.Height;
                layout.Visibility = ViewStates.Visible;
                layout.Animate().TranslationY(0);
            }
            else
            {
                layout.Animate().TranslationY(layout.Height).WithEndAction(new Java.Lang.Runnable(() => { layout.Visibility = ViewStates.Invisible; }));
            }
        }

        private bool IsMapVisible { get; set; }

        private void HideLandingLayout()
        {
            _landingLayout.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// A fix from RequestSingleUpdate is turned into a pharmacy search; updates are removed
        /// first so no further fix starts another search.
        /// </summary>
        public async void OnLocationChanged(Android.Locations.Location location)
        {
            _locMgr?.RemoveUpdates(this);
            
            await ChangeLocation(location);
        }

        /// <summary>
        /// This search is shared by device fixes and map taps, and the spinner stays visible until
        /// UpdatePharmacies hides it.
        /// </summary>
        public async Task ChangeLocation(Android.Locations.Location location)
        {
            AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Search_Pharmacy_Location));

            _spinner.Visibility = ViewStates.Visible;
            _markers = new List<Marker>();
            var searchResponse = new PharmacySearchResponse(await Pharmacy.FindByLocationAsync(location.Latitude, location.Longitude));

            UpdatePharmacies(searchResponse);
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
        }

        /// <summary>
        /// Runs once the map is ready; from then on map taps re-centre the search, and marker
        /// clicks and closed info windows change the marker colour.
        /// </summary>
        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            _map.MyLocationEnabled = false;
            _map.UiSettings.MapToolbarEnabled = false;

            _map.MapClick += Map_MapClick;
            _map.MarkerClick += Map_MarkerClick;
            _map.InfoWindowClose += Map_InfoWindowClose;

            if (Xamarin.Essentials.AppInfo.RequestedTheme == Xamarin.Essentials.AppTheme.Dark)
            {
                // Dark mode uses a raw-resource map style that matches the app's dark theme.
                _map.SetMapStyle(MapStyleOptions.LoadRawResourceStyle(this, Resource.Raw.MapStyle));
            }
        }

        private void Map_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            // Leaving Handled false lets the map run its default marker-click behaviour, which
            // opens the marker's info window, alongside the list sync below.
            e.Handled = false;
            var maker = e.Marker;
            var position = maker.Tag.ToNullInt() + 1;

            // The tag is a zero-based result index, and the list's status row comes first, so the
            // result's list position is one more; the bound check skips markers whose tag is not an
            // int (such as the search-location marker) and tags left from an older result set.
            if (position != null && position < _sourceAdapter.Count)
            {
                SetMarkerOpen(maker, true);
                _pharmacyListView?.SetItemChecked((int) position, true);
                _pharmacyListView?.SmoothScrollToPosition((int)position);
            }
        }

        /// <summary>
        /// Resets the marker colour when its info window closes, undoing the highlight from a
        /// marker or list click.
        /// </summary>
        private void Map_InfoWindowClose(object sender, GoogleMap.InfoWindowCloseEventArgs e)
        {
            var maker = e.Marker;
            var position = maker.Tag.ToNullInt();

            SetMarkerOpen(maker, false);
        }

        /// <summary>
        /// Highlights the selected marker in azure and returns others to the default hue.
        /// </summary>
        private void SetMarkerOpen(Marker marker, bool isOpen)
        {
            if (isOpen)
            {
                marker.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueAzure));
            }
            else
            {
                marker.SetIcon(BitmapDescriptorFactory.DefaultMarker());
            }
        }

        /// <summary>
        /// A map tap becomes a Location with an empty provider name, and the search runs again
        /// around the tapped point.
        /// </summary>
        private async void Map_MapClick(object sender, GoogleMap.MapClickEventArgs e)
        {
            var location = new Android.Locations.Location(string.Empty)
            {
                Latitude = e.Point.Latitude,
                Longitude = e.Point.Longitude
            };
            await ChangeLocation(location);
        }

        /// <summary>
        /// Takes the result of every kind of search. The list is always updated, but markers are
        /// drawn only for a valid response once the map is ready.
        /// </summary>
        public void UpdatePharmacies(PharmacySearchResponse searchResponse)
        {
            _spinner.Visibility = ViewStates.Gone;
            _markers = new List<Marker>();

            if (_sourceAdapter != null)
            {
                _sourceAdapter.Results = searchResponse.Results;
                _sourceAdapter.Status = searchResponse.Status;
            }

            // map
            if (searchResponse.IsValid && _map != null)
            {
                // Clear removes the previous results and the old search-centre marker before the
                // new ones are added.
                _map.Clear();
                var index = 0;
                foreach (var result in searchResponse.Results)
                {
                    var mo = new MarkerOptions();
                    mo.SetPosition(new LatLng(result.Latitude, result.Longitude));
                    mo.SetTitle(result.Name);
                    var marker = _map?.AddMarker(mo);
                    // Tags run 0, 1, 2 in result order; the list shows those results at positions
                    // 1, 2, 3, after its status row.
                    marker.Tag = (index++);
                    _markers.Add(marker);
                }

                if (_locationMarkerOption == null)
                {
                    _locationMarkerOption = new MarkerOptions();
                    var iconSource = BitmapDescriptorFactory.FromResource(Resource.Drawable.search_location);
                    _locationMarkerOption.SetIcon(iconSource);
                }
                // The search-centre icon is placed at the location returned in the response, not
                // at the point the user entered.
                _locationMarkerOption.SetPosition(new LatLng(searchResponse.Location.Latitude, searchResponse.Location.Longitude));
                _map?.AddMarker(_locationMarkerOption);

                // The camera moves to that centre at zoom 12.
                _map?.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(searchResponse.Location.Latitude, searchResponse.Location.Longitude), 12));
            }
        }
    }
}
