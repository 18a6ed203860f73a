/*
 * Controls navigation in the app's WebView. shouldOverride sends mail links to an email app,
 * authentication-provider links to AuthenticationManager, app pages to the WebView and everything
 * else to an external browser. When the device is offline or a load has failed, resource requests
 * are answered from cached files and cached mednotes pages are loaded as HTML; if neither applies,
 * the bundled offline page is shown. OnReceivedError sets IsLoadError and the next in-app
 * navigation clears it. File streams opened for cached responses are closed when a page finishes
 * or the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Webkit;
using EltaTo.Analytics;
using EltaTo.Extensions;
using EltaTo.Managers;
using Xamarin.Essentials;

namespace EltaTo.Droid.WebControllers
{
	public class GalmerexWebViewClient : WebViewClient
	{
		private WebActivity _activity;
		/// <summary>
		/// The WebView reads streams handed to a WebResourceResponse later, so they are closed only
		/// after the page finishes. The lock is needed because request interception runs off the UI
		/// thread.
		/// </summary>
		private List<global::System.IO.Stream> _openStreams = new();

		#region Constructors

		public GalmerexWebViewClient(WebActivity activity) : base()
		{
			_activity = activity;
			AuthenticationManager.Current.AccessResolved += AuthenticationAccessResolved;
		}

		public GalmerexWebViewClient(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
			// This constructor leaves _activity null and does not subscribe to AccessResolved.
			LogManager.Current.Log("Leaky Abstraction GalmerexWebViewClient");
		}

		#endregion

		#region Url Loading Functionality

		public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
		{
			string url = request.Url.ToString();

			return shouldOverride(view, url);
		}

		[Obsolete]
		public override bool ShouldOverrideUrlLoading(WebView view, string url)
		{
			return shouldOverride(view, url);
		}

		private bool shouldOverride(WebView view, string url)
		{
			// Exact type match only, so a subclass of GalmerexWebView keeps its previous ShareUrl.
			if (view.GetType() == typeof(GalmerexWebView))
			{
				((GalmerexWebView)view).ShareUrl = "";
			}

			AnalyticsManager.TrackAppPage(url);
			if (MailTo.IsMailTo(url))
			{
				url = url.Replace(":", "%3A").Replace("mailto%3A", "mailto:");
				var m = MailTo.Parse(url);
				Intent i = new Intent(Intent.ActionSend);
				i.PutExtra(Intent.ExtraEmail, m.To);
				i.PutExtra(Intent.ExtraText, m.Body);
				i.PutExtra(Intent.ExtraSubject, m.Subject);
				i.PutExtra(Intent.ExtraCc, m.Cc);
				i.SetType("message/rfc822");
				view.Context.StartActivity(i);
				// Returning true stops the WebView from loading the mailto URL itself.
				return true;
			}

			if (WebApplication.UrlIsDrugsCom(url) || WebApplication.UrlDisplayInApp(url))
			{
				if (!WebApplication.UrlDisplayInBrowser(url))
				{
					// A new in-app navigation clears the error flag, so requests go to the network
					// again.
					IsLoadError = false;
					if (WebApplication.UrlIsAuthenticationProvider(url))
					{
						var theUri = new global::System.Uri(url);
						// Authentication runs off the UI thread; its result arrives through
						// AccessResolved, whose handler loads the access URL.
						Task.Run(async () =>
						{
							try
							{
								await AuthenticationManager.Current.Authenticate(theUri);
							}
							catch (global::System.Exception authEx)
							{
								LogManager.Current.Log($"Auth Error: {authEx}");
							}
						});
						return true;
					}

					_activity.ResetMemoryWarningCount();
					view.LoadUrl(url);
					return true;
				}
			}

			// Any URL not shown in the app goes to the external browser. Failures are ignored, and
			// the WebView still does not load the URL.
			try { _activity?.LaunchBrowser(url); }
			catch (global::System.Exception) { }
			
			return true;
		}

		#endregion

		#region Intercept Requests

		public bool IsLoadError { get; set; }

		public bool IsClearHistorySet { get; set; }

		[Obsolete]
		public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
		{
			try
			{
				// Requests go to the network when the device is online with no load error, and
				// ping, form and api requests always do. For example, while offline,
				// .../mednotes/api/list still reaches the network but .../style.css is looked up
				// in the cache.
				if ((IsConnected && !IsLoadError) || Regex.IsMatch(url, "(.*/mednotes/ping)|(.*/mednotes/form.*)|(.*/mednotes/api.*)"))
				{
					return base.ShouldInterceptRequest(view, url);
				}

				return CheckCache(view.Context, url);
			}
			catch (global::System.Exception) { }
			// A null response lets the WebView load the resource normally.
			return null;
		}

		public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
		{
			string url = request.Url.ToString();
			LogManager.Current.Log(url);
			try
			{
				if ((IsConnected && !IsLoadError) || Regex.IsMatch(url, "(.*/mednotes/ping)|(.*/mednotes/form.*)|(.*/mednotes/api.*)"))
				{
					return base.ShouldInterceptRequest(view, request);
				}

				return CheckCache(view.Context, url);
			}
			catch (global::System.Exception) { }
			return null;
		}

		private WebResourceResponse CheckCache(Context context, string url)
		{
			string path = JsInterface.CachePathForRequest(url, context);
			if (global::System.IO.File.Exists(path))
			{
				LogManager.Current.Log("Creating offline response for " + url);
				string extension = MimeTypeMap.GetFileExtensionFromUrl(url);
				// HTML and extensionless URLs are not answered here; LoadMednotesCached loads
				// cached mednotes pages instead.
				if (extension.IsEmpty() || extension == "html")
				{
					return null;
				}
				
				string mimetype = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);

				try
				{
					FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
					// The stream stays open for the WebView until OnPageFinished or Dispose closes
					// it.
					lock (_openStreams) _openStreams.Add(fileStream);
					WebResourceResponse response = new WebResourceResponse(mimetype, "UTF-8", fileStream);
					LogManager.Current.Log("Created offline response for " + url);
					return response;
				}
				catch (Exception ex)
				{
					LogManager.Current.Log("Failed to create offline response for " + url + ": " + ex, true);
				}
			}
			
			return null;
		}

		[Obsolete]
		public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
		{
			// The flag is set first because LoadMednotesCached uses the cache only when there is a
			// load error or no connection.
			IsLoadError = true;
			if (LoadMednotesCached(view, failingUrl))
			{
				return;
			}

			_activity.FailedUrl = failingUrl;
			AnalyticsManager.TrackAppEvent(
				new AnalyticEvent(AnalyticEvent.Category.Load_Offline));
			view.LoadUrl("file:///android_asset/offline.html");
		}

		public bool LoadMednotesCached(WebView view, string url)
		{
			if ((IsLoadError || !IsConnected) && IsMedNotes(url))
			{
				// When a redirect target exists, its cache file is looked up and it becomes the
				// base URL.
				string redirectedUrl = WebApplication.GetRedirectUrl(url);
				if (!redirectedUrl.IsEmpty())
				{
					url = redirectedUrl;
				}

				string path = JsInterface.CachePathForRequest(url, view.Context);

				if (global::System.IO.File.Exists(path))
				{
					LogManager.Current.Log("Loading offline cached page");
					try
					{
						AnalyticsManager.TrackAppEvent(
							new AnalyticEvent(AnalyticEvent.Category.Load_Cache));
						var offlineContent = File.ReadAllText(path);

						// Using the page URL as the base lets relative links in the cached HTML
						// resolve; history is cleared afterwards.
						view.LoadDataWithBaseURL(url, offlineContent, "text/html", "utf-8", null);
						view.ClearHistory();
					}
					catch (Exception ex)
					{
						LogManager.Current.Log("Failed to load offline cached page " + ex.Message, true);
						return false;
					}
				}
				else
				{
					return false;
				}
				// A cache file that could not be read returned false above, so the caller shows the
				// offline page instead.
				return true;
			}

			return false;
		}

		public override void OnPageFinished(WebView view, string url)
		{
			// Finishing on the offline page while no load error is set closes the activity; this
			// happens, for example, after a later in-app navigation has cleared the flag.
			if (IsBackToOffline(url))
			{
				_activity.CloseActivity();
				return;
			}

			// IsClearHistorySet is a one-shot request, reset as soon as it is honoured.
			if (IsClearHistorySet)
			{
				IsClearHistorySet = false;
				view.ClearHistory();
			}
			base.OnPageFinished(view, url);
			_activity?.ShowWebNavBar(true);

			lock (_openStreams)
			if (_openStreams != null && _openStreams.Count > 0)
			{
				// Walking backwards keeps the remaining indices valid while items are removed.
				for (int i = _openStreams.Count - 1; i >= 0; i--)
				{
					try
					{
						Stream stream = _openStreams[i];
						stream.Close();
						stream?.Dispose();
						_openStreams.Remove(stream);
					}
					catch (Exception exc)
					{
						AnalyticsManager.TrackAppException(exc, false);
					}
				}
			}
		}

		public bool IsBackToOffline(string url)
		{
			return !IsLoadError && url == "file:///android_asset/offline.html";
		}

		#endregion

		#region Private Methods

		public static bool IsMedNotes(string url)
		{
			return !url.IsEmpty() && WebApplication.UrlIsMednotes(url);
		}

		public Stream GenerateStreamFromString(string s)
		{
			// The writer is not disposed, because disposing it would close the memory stream;
			// resetting the position to 0 lets a reader start at the beginning.
			var stream = new MemoryStream();
			var writer = new StreamWriter(stream);
			writer.Write(s);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// Only full internet access counts; constrained or local-only networks are treated as
		/// offline.
		/// </summary>
		private static bool IsConnected => Connectivity.NetworkAccess == NetworkAccess.Internet;

		private void AuthenticationAccessResolved(object sender, AccessResolvedEventArgs e)
		{
			// UI operations need to be executed on the main thread
			_activity?.RunOnUiThread(() =>
			{
				// WebView calls must run on the UI thread, and this event may be raised from the
				// authentication task.
				_activity.CurrentWebView.LoadUrl(e.AccessUrl);
			});
		}

		protected override void Dispose(bool disposing)
		{
			_activity = null;
			// Unsubscribing here removes AuthenticationManager.Current's reference to this client.
			AuthenticationManager.Current.AccessResolved -= AuthenticationAccessResolved;

			lock (_openStreams)
			if (_openStreams != null && _openStreams.Count > 0)
			{
				for (int i = _openStreams.Count - 1; i >= 0; i--)
				{
					try
					{
						Stream stream = _openStreams[i];
						stream.Close();
						stream?.Dispose();
						_openStreams.Remove(stream);
					}
					catch (Exception exc)
					{
						AnalyticsManager.TrackAppException(exc, false);
					}
				}
			}

			base.Dispose(disposing);
		}

		#endregion
	}
}
