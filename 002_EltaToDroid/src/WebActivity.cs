/*
 * Full-screen browser activity built around a custom web view, a toolbar and a progress bar.
 * OnCreate builds and configures the web view, then hands the start URL to SetUrl, which writes
 * site cookies through the content manager before loading. SetWebProgress and ShowWebNavBar drive
 * the progress bar and the menu, whose item fields are filled in OnCreateOptionsMenu and shown or
 * hidden from NavBarVisible. The activity also counts memory warnings and forwards them to the
 * page, and for ad-free users it closes after a long stay in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
#pragma warning disable CS0618 // Type or member is obsolete
using Android.Webkit;
#pragma warning restore CS0618 // Type or member is obsolete
using Android.Widget;

using Xamarin.Essentials;

using AndroidX.AppCompat.Widget;
using AndroidX.WebKit;

using EltaTo.Analytics;
using EltaTo.Interfaces;
using EltaTo.Managers;
using EltaTo.Extensions;

using EltaTo.Droid.Helpers;
using EltaTo.Droid.Models;
using EltaTo.Droid.WebControllers;

namespace EltaTo.Droid
{
	[Activity(Theme = "@style/MyTheme.Web", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
	public class WebActivity : GalmerexActivity
    {
		/// <summary>
		/// The analytics event fires only when the count equals this value, so once per five
		/// warnings until ResetMemoryWarningCount zeroes the count.
		/// </summary>
		private const int MAX_MEMORY_WARNINGS = 5;
		private int _memoryWarnings;

		public EltaTo.Droid.WebControllers.GalmerexWebView CurrentWebView;
		EltaTo.Droid.WebControllers.GalmerexWebViewClient _webviewClient;
		EltaTo.Droid.WebControllers.GalmerexWebChromeClient _webviewChromeClient;
		ProgressBar _progressBar;
		private Android.Views.IMenuItem _forwardMenuItem;
		private Android.Views.IMenuItem _backwardMenuItem;
		private Android.Views.IMenuItem _printMenuItem;
		private Android.Views.IMenuItem _shareMenuItem;
		private Android.Views.IMenuItem _refreshMenuItem;
		/// <summary>
		/// Stays DateTime.MinValue until the first OnPause, which lets OnResume skip the timeout on
		/// first launch.
		/// </summary>
		private DateTime _backgroundedTime;
		private string _mailTemplate;

		public override string ScreenName { get { return "Web"; } }

		public string Url {
			get; set;
		}

		public string FailedUrl
		{
			get;
			set;
		}

		/// <summary>
		/// Order matters: the web view and its client must exist before EnableCookies and SetUrl
		/// run, since SetUrl loads nothing while the client is null.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			
			// Set our view from the "Web" layout resource
			SetContentView(Resource.Layout.WebActivity);
			
			var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.mtoolbar);
			if (toolbar != null)
			{
				SetSupportActionBar(toolbar);
				SupportActionBar.SetDisplayShowTitleEnabled(false);
				toolbar.SetNavigationIcon(Resource.Drawable.ic_close);
			}

			_webviewClient = new GalmerexWebViewClient(this);
			_webviewChromeClient = new GalmerexWebChromeClient(this);

			var rl = FindViewById<RelativeLayout>(Resource.Id.webviewContainer);
			CurrentWebView = new GalmerexWebView(this);
			// Page scripts reach the bridge object as window.eltaToMessageHandlers.
			CurrentWebView.AddJavascriptInterface(new JsInterface(CurrentWebView), "eltaToMessageHandlers");
            // Position the web content below the toolbar
            var layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
			layoutParams.AddRule(LayoutRules.Below, Resource.Id.mtoolbar);
			CurrentWebView.LayoutParameters = layoutParams;
            rl.AddView(CurrentWebView);
			CurrentWebView.SetWebViewClient(_webviewClient);
			CurrentWebView.SetWebChromeClient(_webviewChromeClient);

			CurrentWebView.Settings.JavaScriptEnabled = true;
			CurrentWebView.Settings.BuiltInZoomControls = true;
			CurrentWebView.Settings.DisplayZoomControls = false;
			CurrentWebView.Settings.DomStorageEnabled = true;

			CurrentWebView.SetBackgroundColor(Android.Graphics.Color.Transparent);
			Android.Gms.Ads.MobileAds.RegisterWebView(CurrentWebView);
			
			// Forced darkening applies only when supported and the app theme is dark. The
			// strategy, set whenever supported, prefers the page's own dark styles. Any failure is
			// ignored and the page keeps its default colours.
			try
			{
				if (WebViewFeature.IsFeatureSupported(WebViewFeature.ForceDark)
					&& AppInfo.RequestedTheme == AppTheme.Dark)
				{					
					WebSettingsCompat.SetForceDark(CurrentWebView.Settings, WebSettingsCompat.ForceDarkOn);
				} 				

				if (WebViewFeature.IsFeatureSupported(WebViewFeature.ForceDarkStrategy))
				{
					WebSettingsCompat.SetForceDarkStrategy(CurrentWebView.Settings, WebSettingsCompat.DarkStrategyPreferWebThemeOverUserAgentDarkening);					
				}
			}
			catch (Exception) { }

			// The cache folder is created if missing before it is handed to the web view as its
			// application cache path.
			Java.IO.File dir = this.CacheDir;
			if (!dir.Exists())
			{
				dir.Mkdir();
			}
			CurrentWebView.Settings.SetAppCachePath(dir.Path);
			CurrentWebView.Settings.AllowFileAccess = true;
			CurrentWebView.Settings.SetAppCacheEnabled(true);
			CurrentWebView.Settings.CacheMode = CacheModes.Default;
			// A scale of 0 leaves the initial zoom to the web view's default.
			CurrentWebView.SetInitialScale(0);
			EnableCookies();

			_progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
			_progressBar.BringToFront();

            // An explicit "url" extra wins; otherwise the address comes from WebApplication.GetUrl
            // with an empty argument.
            string url = Intent.GetStringExtra("url") ?? WebApplication.GetUrl(string.Empty);
			SetUrl(url);

			// animate the web window in
			OverridePendingTransition(Resource.Animation.right_in, Resource.Animation.left_out);

			using (var sr = new StreamReader(Assets.Open("shareEmailTemplate.html")))
			{
				_mailTemplate = sr.ReadToEnd();
			}
		}

		/// <summary>
		/// Items are cached for later visibility changes. ResetMenuItems runs here too because
		/// ShowWebNavBar may have set NavBarVisible before the menu existed.
		/// </summary>
		public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
		{
            MenuInflater.Inflate(Resource.Menu.web_options, menu);

			_printMenuItem = menu.FindItem(Resource.Id.menu_print);
			_shareMenuItem = menu.FindItem(Resource.Id.menu_share);
            _refreshMenuItem = menu.FindItem(Resource.Id.menu_refresh);
            _forwardMenuItem = menu.FindItem(Resource.Id.menu_forward);
            _backwardMenuItem = menu.FindItem(Resource.Id.menu_back);
            ResetMenuItems();
            return true;
        }	

        /// <summary>
        /// At 100 or more the page is shown and the bar set Gone, after a 300 ms fade is started on
        /// non-Mednotes pages. Below 100 with no internet, a non-Mednotes page is hidden and the
        /// bar removed. Otherwise the bar shows at full opacity except on Mednotes pages. For
        /// example, progress 40 while offline on a non-Mednotes page leaves both the page and the
        /// bar hidden.
        /// </summary>
        public void SetWebProgress(int progress)
		{
            if (CurrentWebView != null && _progressBar != null)
            {
                _progressBar.Progress = progress;
                if (progress >= 100)
                {
                    CurrentWebView.Visibility = Android.Views.ViewStates.Visible;
                    if (WebApplication.UrlIsMednotes(CurrentWebView.Url))
                    {
                        _progressBar.Visibility = Android.Views.ViewStates.Gone;
                    }
                    else
                    {
                        _progressBar.Animate().Alpha(0f).SetDuration(300);
                        _progressBar.Visibility = Android.Views.ViewStates.Gone;
                    }
                }
				// if there is a loaderror based on network connectivity still keep progress visible otherwise the user can get stuck looking at a blank screen
				else if (Connectivity.NetworkAccess != NetworkAccess.Internet)
				{
					if (!WebApplication.UrlIsMednotes(CurrentWebView.Url))
					{
						CurrentWebView.Visibility = Android.Views.ViewStates.Invisible;
					}
					_progressBar.Visibility = Android.Views.ViewStates.Gone;
				}
				else
				{
					if (WebApplication.UrlIsMednotes(CurrentWebView.Url))
					{
						_progressBar.Visibility = Android.Views.ViewStates.Gone;
					}
					else
					{
						_progressBar.Visibility = Android.Views.ViewStates.Visible;
						_progressBar.Alpha = 1f;
					}
				}
			}
		}
		public bool NavBarVisible
		{
			get; set;
		}

		public void ShowWebNavBar(bool show)
		{
			// Returns early on an unchanged value, so the menu is updated only on a real change.
			if (show == NavBarVisible)
			{
				return;
			}
			NavBarVisible = show;
			
			ResetMenuItems();
		}

		public void ResetMenuItems()
		{
			try
			{
				// All five items are assigned together in OnCreateOptionsMenu, so one null check
				// tells whether the menu exists yet; exceptions are ignored.
				if (_printMenuItem != null)
				{
					_printMenuItem.SetVisible(NavBarVisible);
					_refreshMenuItem.SetVisible(NavBarVisible);                    
					_shareMenuItem.SetVisible(NavBarVisible);
					_forwardMenuItem.SetVisible(NavBarVisible);
					_backwardMenuItem.SetVisible(NavBarVisible);                    
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Most handled items return true, but settings and share break out and still reach the
		/// base call. Settings starts with request code 1, which OnActivityResult matches.
		/// </summary>
		public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.TopBar_Home));
					CloseActivity();
					return true;

				case Resource.Id.menu_forward:
					CurrentWebView.GoForward();                     
					return true;

				case Resource.Id.menu_back:
					CurrentWebView.GoBack();
					return true;

				case Resource.Id.menu_refresh:
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Refresh));
					CurrentWebView.Reload();
					return true;

				case Resource.Id.menu_print:
					Print();
					return true;

				case Resource.Id.menu_settings:
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.TopBar_Settings));
					var intent = new Intent(this, typeof(SettingsActivity));
					StartActivityForResult(intent, 1);
					break;

				case Resource.Id.menu_share:
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Share));
					ShareTextRequest request = new ShareTextRequest
					{
						Text = CurrentWebView.Title,
						Title = CurrentWebView.Title, 
						Uri = CurrentWebView.ShareUrl
					};

					// Not awaited: the share sheet opens asynchronously and any failure goes
					// unobserved here.
					Share.RequestAsync(request);

					break;
			

			}

			return base.OnOptionsItemSelected(item);
		}

		public override bool OnPrepareOptionsMenu(Android.Views.IMenu menu)
		{
			// Back and forward are enabled from the web view's history each time the menu is
			// prepared, and both are disabled once the view is gone.
			if (CurrentWebView != null)
			{
				_backwardMenuItem.SetEnabled(CurrentWebView.CanGoBack());
				_forwardMenuItem.SetEnabled(CurrentWebView.CanGoForward());
			}
			else
			{
				_backwardMenuItem.SetEnabled(false);
				_forwardMenuItem.SetEnabled(false);
			}
			
			return base.OnPrepareOptionsMenu(menu);
		}

		private void ShareTargetSelected(object sender, AndroidX.AppCompat.Widget.ShareActionProvider.ShareTargetSelectedEventArgs e)
		{
			// Records the chosen target's package name, or null when the intent or component is
			// missing.
			AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Share, e.Intent?.Component?.PackageName));
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
		{
			// Only a successful result from the settings request is used. The nav bar is shown
			// only when the returned URL passes the same site check SetUrl uses for cookies.
			if (resultCode == Result.Ok && requestCode == 1)
			{
				var url = data.GetStringExtra("url");
				if (!url.IsEmpty())
				{
					ShowWebNavBar(WebApplication.UrlIsDrugsCom(url));
					SetUrl(url);
				}
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
            
			if (Settings.Current.IsAdFree)
			{
				// Ad-free users who return more than 600 seconds after the last pause get the
				// activity closed: paused at 10:00:00 and resumed at 10:10:01, Finish runs.
				if (_backgroundedTime > DateTime.MinValue && _backgroundedTime.AddSeconds(60 * 10) < DateTime.Now)
				{
					Finish();
					return;
				}
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
			_backgroundedTime = DateTime.Now;
		}
		
		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			// The back key first steps back through web history and closes the activity only when
			// there is none; returning true consumes the key either way.
			if( e.Action == Android.Views.KeyEventActions.Down && keyCode == Android.Views.Keycode.Back)
			{
				if (CurrentWebView.CanGoBack())
				{
					CurrentWebView.GoBack();
				}
				else
				{
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Navigation_Back));
					CloseActivity();
				}
				return true;
			}
			
			return base.OnKeyDown(keyCode, e);
		}

		public void CloseActivity()
		{
			Finish();
			// Called after Finish so the slide-out animation plays, the reverse of the one in
			// OnCreate.
			OverridePendingTransition(Resource.Animation.left_in, Resource.Animation.right_out); 
		}

		public void Print()
		{
			Print(null);
		}

		public void PrintBack(string postPrintUrl)
		{
			Print(() =>
			{
				if (!postPrintUrl.IsEmpty())
				{
					// Backslashes are escaped before quotes so the added escapes are not doubled:
					// a'b becomes a\'b and stays inside the single-quoted script string.
					// location.replace swaps the current history entry instead of adding one.
					string escapedUrl = postPrintUrl.Replace("\\", "\\\\").Replace("'", "\\'");
					CurrentWebView?.LoadUrl("javascript:document.location.replace('" + escapedUrl + "');");
				}
			});
		}

		
		/// <summary>
		/// The job is named after the page title, and null attributes let the print framework
		/// choose defaults. Print() passes no completion handler.
		/// </summary>
		public void Print(GalmerexPrintDocumentAdapter.CompletionEventHandler completionHandler)
		{
			AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.More_Print));
			var printManager = (Android.Print.PrintManager) GetSystemService(Context.PrintService);
			var printAdapter = new GalmerexPrintDocumentAdapter(CurrentWebView, completionHandler);
			string jobName = CurrentWebView.Title;

			printManager.Print(jobName, printAdapter, null);
		}

		/// <summary>
		/// Trys to set the content of the webview to the given url
		/// </summary>
		/// <param name="url"></param>
		public void SetUrl(string url)
		{
			// An empty URL changes nothing. When LoadMednotesCached reports it handled the URL, no
			// cookies are written and nothing else loads.
			IContentManager contentManager = Settings.Current.ContentManager;

			if (url.IsEmpty())
			{
				return;
			}

			Url = url;
			AnalyticsManager.TrackAppPage(url);
			if (_webviewClient != null && !_webviewClient.LoadMednotesCached(CurrentWebView, url))
			{
				// the actual new load url
				_webviewClient.IsLoadError = false;
				_webviewClient.IsClearHistorySet = true; // we want to clean the second page in the backstack so going back takes us back to the main menu
				FailedUrl = "";

				// set the expiration date to 10 years
				DateTime expires = DateTime.Now.AddYears(10).ToUniversalTime();

				// set the cookies if they do not already exist
				if (WebApplication.UrlIsDrugsCom(url))
				{
					if (!contentManager.IsAppSrcCookieSetForUrl())
					{
						contentManager.AddCookie(ConfigurationManager.Current.Config.CookieNames.ApplicationSource, "DCUBERA", expires, false);
					}

					if (!contentManager.IsAppVersionCookieSetForUrl())
					{
						contentManager.AddCookie(ConfigurationManager.Current.Config.CookieNames.ApplicationServerVersion, "3", expires, false);
					}

					if(Settings.Current.IsAdFree)
					{
						// The cookie will be updated by the purchase manager or restore purchases
						contentManager.AddCookie(ConfigurationManager.Current.Config.CookieNames.DisableAdvertising, "1", Settings.Current.AdFreeExpiration.ToUniversalTime(), false);
						List<string> features = new List<string>
						{
							"adfree"
						};

						string androidId = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId);
						// For ad-free users the URL is replaced by a validation URL built from the
						// Android ID, the feature list and the Sha256Hash helper.
						url = WebviewManager.GetValidationUrl(url, androidId, features, EltaTo.Models.TransactionReceipt.OSType.Android, Helpers.Security.Sha256Hash);
					}
					else
					{
						// The cookie will be updated by the purchase manager or restore purchases
						contentManager.AddCookie(ConfigurationManager.Current.Config.CookieNames.DisableAdvertising, "0", DateTime.Now.AddMonths(-1), false);
					}
				}

				CurrentWebView.LoadUrl(url);
			}
		}

		/// <summary>
		/// Detaches all views from the window before destroying the web view, then disposes the
		/// managed wrappers and nulls each field, calling base last. Errors while destroying the
		/// web view are ignored so cleanup continues.
		/// </summary>
		protected override void OnDestroy()
		{
			((Android.Views.ViewGroup)Window.DecorView).RemoveAllViews();
			if (CurrentWebView != null)
			{
				try
				{
					_webviewChromeClient?.Destroy();
					CurrentWebView.RemoveAllViews();
					CurrentWebView.Destroy();
				}
				catch (Exception) { }
			}
            
			_webviewClient?.Dispose();
			_webviewClient = null;

			_progressBar?.Dispose(); 
			_progressBar = null;

			_forwardMenuItem?.Dispose();
			_forwardMenuItem = null;

			_backwardMenuItem?.Dispose();
			_backwardMenuItem = null;

			_printMenuItem?.Dispose();
			_printMenuItem = null;

			_shareMenuItem?.Dispose();
			_shareMenuItem = null;

			_refreshMenuItem?.Dispose();
			_refreshMenuItem = null;

			CurrentWebView?.Dispose();
			CurrentWebView = null;

			base.OnDestroy();
		}

		public void LaunchBrowser(string url)
		{
			AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Load_Browser));
			var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));

			try
			{
				// Failures such as there being no app to open the link are ignored.
				StartActivity(intent);
			}
			catch (Exception) { }
		}

		public void ResetMemoryWarningCount()
		{
			_memoryWarnings = 0;
		}

		public override void OnTrimMemory(TrimMemory level)
		{
			base.OnTrimMemory(level);
			// Only the three running-level signals count as warnings; background and UI-hidden
			// levels are ignored.
			switch (level)
			{				
				case TrimMemory.RunningModerate:
				case TrimMemory.RunningLow:
				case TrimMemory.RunningCritical:
					LogMemoryWarning(level);
					break;
			}
		}

		private void LogMemoryWarning(TrimMemory level)
		{
			var message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Did Receive Memory Warning {0}", level);
			LogManager.Current.Log(message, true);
			_memoryWarnings++;

			// The page event is sent only when configuration enables it, and a missing
			// configuration counts as disabled. For RunningLow the script dispatches a CustomEvent
			// named by configuration with detail.value 'RunningLow', wrapped in try so script
			// errors stay in the page.
			if (ConfigurationManager.Current.Config?.Events?.MemoryWarningEnabled == true)
			{
				var js = $"try{{document.dispatchEvent(new CustomEvent('{ConfigurationManager.Current.Config?.Events?.MemoryWarningEvent}', {{detail: {{value: '{level}'}}}}));}}catch(exp){{}}";
				CurrentWebView?.LoadUrl($"javascript:{js}");
			}

            // Equality rather than >= means the event goes out on the fifth warning only, not on
            // the sixth or later.
            if (_memoryWarnings == MAX_MEMORY_WARNINGS)
			{
				try
				{
					var maxUrl = "";
					if (CurrentWebView != null && CurrentWebView.Url != null)
					{
						maxUrl = CurrentWebView?.Url;
					}
					AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Warning_Memory, maxUrl));
				}
				catch (Exception exp)
				{
					SendLog("Javascript log unavailable");
					System.Console.WriteLine($"Javascript exception: {exp.Message}");
				}
			}
		}

		public void SendLog(string message)
		{
			// Sent only for non-empty messages when the user shares stats; faults from the
			// background post go to TaskHelper.ExceptionHandler.
			if (!message.IsEmpty() && Settings.Current.IsSharingStats)
			{
				// Run asynchronously to avoid network on main thread exceptions
				Task.Run(async () =>
				{
					await LogManager.Current.Post("Low Memory", message);
				}).ContinueWith(EltaTo.Helpers.TaskHelper.ExceptionHandler, TaskContinuationOptions.OnlyOnFaulted);
			}
		}

		public void EnableCookies()
		{
			// Allows third-party cookies for this web view only; process-wide acceptance is
			// switched on when a ContentManager is constructed.
			EltaTo.Droid.Managers.ContentManager.CurrentCookieManager.SetAcceptThirdPartyCookies(CurrentWebView, true);
		}
	}
}
