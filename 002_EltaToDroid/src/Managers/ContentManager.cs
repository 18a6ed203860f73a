/*
 * Bridges the app's cookie and content handling to the WebView CookieManager shared by the whole
 * process, which every member reaches through CurrentCookieManager. Cookies are written as
 * header-style strings built by CreateCookie. They are read back by splitting the manager's cookie
 * header into System.Net.Cookie objects, so each read reflects the manager's current state rather
 * than a kept list. ClearContent wipes temp files, cookies, web storage and saved search words,
 * and Logout runs it before restoring one marker cookie. FeedbackManager is separate: it opens the
 * store listing or an email composer that carries device diagnostics.
 */
using EltaTo.Analytics;
using EltaTo.Extensions;
using EltaTo.Helpers;
using EltaTo.Interfaces;
using EltaTo.Managers;
using EltaTo.Models;
using EltaTo.WebApi;
using Plugin.CurrentActivity;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using Android.Webkit;
using Android.Content;
using Environment = System.Environment;

namespace EltaTo.Droid.Managers
{
	/// <summary>
	/// Constructing an instance turns on cookie acceptance for the whole process, not just for one
	/// web view.
	/// </summary>
	public class ContentManager : IContentManager
    {
		public ContentManager()
        {			
			CurrentCookieManager.SetAcceptCookie(true);
		}

		public string GetLocalFilePath(string filename)
		{
			return GetPersonalPath(filename);
		}

        public static string GetPersonalPath(string filename)
        {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), filename);
        }

		public static CookieManager CurrentCookieManager
		{
			get
			{
				return CookieManager.Instance;
			}
		}

		public List<Cookie> GetCookies()
		{
			return Cookies;
		}

		/// <summary>
		/// Rebuilds the list on every get from the manager's cookie header for the fixed domain, so
		/// callers get fresh copies and changing them does not touch stored cookies. Each piece is
		/// split at the first '=' only: " theme=dark=1" yields name "theme" and value "dark=1",
		/// which is URL-encoded to "dark%3D1". A piece with no '=' is skipped. Domain and a one-day
		/// expiry are filled in locally because the header carries only names and values. A null
		/// header gives an empty list.
		/// </summary>
		public static List<Cookie> Cookies
		{
			get
			{
				List<Cookie> cookies = new List<Cookie>();
				string url = "https://.medref.example";

				string[] tempCookies = CurrentCookieManager.GetCookie(url)?.Split(';');
				if (tempCookies != null)
				{
					foreach (string cookieString in tempCookies)
					{
						string[] cookieNameValue = cookieString.Split(new[] { '=' }, 2);
						// A piece with no '=' has no name and is skipped.
						if (cookieNameValue.Length < 2) continue;
						cookies.Add(new System.Net.Cookie()
						{
							Name = cookieNameValue[0].Trim(),
							Value = WebUtility.UrlEncode(cookieNameValue[1].Trim()),
							Domain = ".medref.example",
							Expires = DateTime.Now.AddDays(1)
						});
					}
				}

				return cookies;
			}
		}

		public static List<Cookie> RensaRenCookies
		{
			get
			{
				return Cookies;
			}
		}

		/// <summary>
		/// Keeps only the cookies named like the application source or server version cookie in
		/// configuration; configuration is read again for each cookie tested.
		/// </summary>
		public static List<Cookie> PersistentCookies
		{
			get
			{
				return Cookies.FindAll(item =>
				{
					return item.Name == ConfigurationManager.Current.Config.CookieNames.ApplicationSource
					|| item.Name == ConfigurationManager.Current.Config.CookieNames.ApplicationServerVersion
					;
				});
			}
		}
		/// <summary>
		/// Adds the specified cookie
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		/// <param name="expires"></param>
		public void AddCookie(string name, string value, DateTime expires, bool isSecure)
		{
			// Every cookie added this way is scoped to the fixed domain at path "/", whatever page
			// is loaded.
			var cookie = new System.Net.Cookie() { Name = name, Value = value, Expires = expires, Path = "/", Version = 0, Domain = ".medref.example", Secure = isSecure };
			AddCookie(cookie);
		}

		/// <summary>
		/// Adds the given cookie to toe cookiemanager and sessiondata
		/// </summary>
		/// <param name="cookie"></param>
		public void AddCookie(Cookie cookie)
        {
            // The cookie's Domain is used both as the URL argument and inside the string, and the
            // cookie's own Path is ignored because CreateCookie always writes "/".
            CurrentCookieManager.SetCookie(cookie.Domain, CreateCookie(cookie.Name, cookie.Value, cookie.Expires, cookie.Domain, cookie.Secure));
        }

        /// <summary>
        /// With name "src", value "1", domain ".medref.example" and isSecure set, this yields
        /// "src=1; Domain=.medref.example; Path=/; Expires =&lt;date&gt;;secure=true;". The expiry
        /// is converted to UTC before formatting, so a local time shifts by the device's offset.
        /// </summary>
        public static string CreateCookie(string name, string value, DateTime expires, string domain, bool isSecure)
        {


            var r = name.Replace("'", "'") + "=" + value + "; " +
                        "Domain=" + domain +"; " +
                        "Path=/; " +
                        "Expires =" + expires.ToUniversalTime().ToEnFormattedString("ddd, d MMM yyyy HH:mm:ss UTC") + ";";

            if (isSecure == true)
            {
                r = r + "secure=true;";
            }
            return r;
        }
		/// <summary>
		/// Gets the cookie value for the given namem or null if not found
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public string GetCookieValue(string key)
		{
			// Returns the first cookie with that exact, case-sensitive name, or null. Values come
			// through Cookies and are URL-encoded, so a space comes back as "+".
			var cookie = Cookies.Find(item =>
			{
				return (item.Name == key);
			});
			return cookie?.Value;
		}

		/// <summary>
		/// Expire the given cookie by setting expiration then calling remove expired cookies
		/// </summary>
		/// <param name="cookie"></param>
		public void DeleteCookie(Cookie cookie)
		{
			// The passed cookie object is changed in place and written twice. The first write is
			// blank with a short future expiry. The second write carries an expiry ten days past
			// and Expired set, so it replaces the first and the manager treats the cookie as
			// expired.
			cookie.Value = "";
			// 2022 - Setting a expiration time in the future fixes a 'Log Out' bug where reloading a page after
			// logging out will return a logged in page with a blank template
			cookie.Expires = DateTime.Now.AddMinutes(1);
			AddCookie(cookie);

			cookie.Expires = DateTime.Now.AddDays(-10);
			cookie.Expired = true;
			AddCookie(cookie);

			// force the cookie manager to flush cookies to disk
			CurrentCookieManager.RemoveExpiredCookie();
			CurrentCookieManager.Flush();
		}

		/// <summary>
		/// Returns true if the application source cookie is set
		/// </summary>
		/// <returns></returns>
		public bool IsAppSrcCookieSetForUrl()
		{
			return !GetCookieValue(EltaTo.Managers.ConfigurationManager.Current.Config.CookieNames.ApplicationSource).IsEmpty();
		}

		/// <summary>
		/// Returns true if the server app version cookie is set correctly for the current API version.
		/// </summary>
		/// <returns></returns>
		public bool IsAppVersionCookieSetForUrl()
		{
			string value = GetCookieValue(EltaTo.Managers.ConfigurationManager.Current.Config.CookieNames.ApplicationServerVersion);
			// Only the exact string "3" counts. A missing cookie or another value such as "2"
			// returns false, and SetUrl then writes the cookie again.
			return !value.IsEmpty() && value == "3";
		}

		/// <summary>
		/// Deletes the temp folder's top-level files first, then each subdirectory recursively.
		/// Each failure is logged and skipped, so one locked entry does not stop the rest, and the
		/// folder itself is kept.
		/// </summary>
		private void ClearCache()
		{
			string tempPath = Path.GetTempPath();
			
			if (Directory.Exists(tempPath))
			{
				DirectoryInfo cache = new DirectoryInfo(tempPath);

				foreach (FileInfo file in cache.GetFiles())
				{
					try
					{
						file.Delete();
					}
					catch (Exception e)
					{
						LogManager.Current.Log("Failed to remove " + file.DirectoryName + "/" + file.Name + ". Error: " + e.Message, true);
					}
				}
				foreach (DirectoryInfo directory in cache.GetDirectories())
				{
					try
					{
						directory.Delete(true);
					}
					catch (Exception e)
					{
						LogManager.Current.Log("Failed to remove " + directory.FullName + ". Error: " + e.Message, true);
					}
				}
			}
		}

        /// <summary>
        /// Temp files go first, then every cookie with no completion callback, with a flush so the
        /// removal persists. After that come the API session hash, all web storage and the saved
        /// search words.
        /// </summary>
        public void ClearContent()
        {
			ClearCache();

			CurrentCookieManager.RemoveAllCookies(null);
			CurrentCookieManager.Flush();

			BaseApi.Current.SessionHashCookie = "";

			WebStorage.Instance.DeleteAllData();
			UserSearchWord.DeleteAll();
		}

		public void Logout()
		{
			// delete the cache..android keeps it hidden, so the non-logged in pages show again otherwise
			ClearContent();

			// re-add non-logged in cookies
			CookieSettings settings = ConfigurationManager.Current.Config.CookieNames;
			// Written after ClearContent so this marker cookie outlives the wipe; it holds "1" for
			// ten years and is not secure.
			AddCookie(settings.HadLoggedin, "1", DateTime.Now.AddYears(10), false);
		}		
	}

	public class FeedbackManager
	{
		/// <summary>
		/// Tries the store app first. If no app handles the market link, ActivityNotFoundException
		/// falls back to the store's web page. Both intents are started from the application
		/// context, not from the passed activity.
		/// </summary>
		public static void RateReview(Android.App.Activity context)
		{
			AnalyticsManager.TrackAppPage(AnalyticPage.Rate);

			string packageName = Android.App.Application.Context.PackageName;
            try
            {
				Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageName));
				// needed because we're opening a new activity
				intent.AddFlags(ActivityFlags.NewTask);
				Android.App.Application.Context.StartActivity(intent);
			}
			catch (ActivityNotFoundException)
			{
				Intent webIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + packageName));
				webIntent.AddFlags(ActivityFlags.NewTask);
				Android.App.Application.Context.StartActivity(webIntent);
			}
		}


		public static void ReportProblem(Android.App.Activity context)
		{
			AnalyticsManager.TrackAppPage(AnalyticPage.ReportProblem);

			PresentMailController("Report a Problem", context);
		}

		public static void MakeSuggestion(Android.App.Activity context)
		{
			AnalyticsManager.TrackAppPage(AnalyticPage.MakeSuggestion);

			PresentMailController("Make a Suggestion", context);
		}

		private static void PresentMailController(string title, Android.App.Activity context)
		{
			var email = new Intent(Intent.ActionSend);
			email.SetType("text/html");
			var pm = context.PackageManager;

			// The composer is offered only if some app can handle the send intent; otherwise an
			// explanatory dialog is shown.
			if (email.ResolveActivity(pm) != null)
			{
				var lblAppName = context.ApplicationInfo.LabelRes;
				var appName = context.GetString(lblAppName);

				var version = Settings.Current.VersionSetting.Value;
				// For title "Report a Problem", app name "Reader" and version "4.1", the subject
				// is "Report a Problem - Reader 4.1".
				var subject = title + " - " + appName + " " + version;

				var toAddresses = new string[] { ConfigurationManager.Current.Config.Contact.Email };

#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Html.FromHtml(string, FromHtmlOptions)' is unsupported on: 'android' 24.0 and before
                Android.Text.ISpanned text;
				// SDK 24 and later use the overload with legacy mode; older versions only have
				// single-argument FromHtml. Both branches build the same footer of diagnostics,
				// brand, model, device, codename and user GUID.
				if ((int)Android.OS.Build.VERSION.SdkInt >= 24)
				{
					text = Android.Text.Html.FromHtml("<br /><br /><hr /><div>Diagnostics: " + DeviceHelper.DeviceDiagnostics + " - " + Android.OS.Build.Brand + " " + Android.OS.Build.Model + " " + Android.OS.Build.Device + " " + 
						Android.OS.Build.VERSION.Codename + " " + Settings.Current.UserGuid + "</div>", Android.Text.FromHtmlOptions.ModeLegacy);
				}
				else
				{
					text = Android.Text.Html.FromHtml("<br /><br /><hr /><div>Diagnostics: " + DeviceHelper.DeviceDiagnostics + " - " + Android.OS.Build.Brand + " " + Android.OS.Build.Model + " " + Android.OS.Build.Device + " " +
						Android.OS.Build.VERSION.Codename + " " + Settings.Current.UserGuid + "</div>");
				}
				email.PutExtra(Intent.ExtraEmail, toAddresses);

				email.PutExtra(Intent.ExtraSubject, subject);
				
				email.PutExtra(Intent.ExtraText, text);
#pragma warning restore CA1416
#pragma warning restore CS0618 // Type or member is obsolete

				context.StartActivity(email);
			}
			else
			{
				using (AndroidX.AppCompat.App.AlertDialog.Builder alert = new AndroidX.AppCompat.App.AlertDialog.Builder(context))
				{                    
					alert.SetTitle(context.GetString(Resource.String.EmailNoAppError_Title));
					alert.SetMessage(context.GetString(Resource.String.EmailNoAppError_Description));
					alert.SetNeutralButton(context.GetString(Resource.String.btn_Ok), (senderAlert, args) =>
					{
						return;
					});
					// Shown on the UI thread and only while the activity is not finishing; a Java
					// exception from Show is ignored, so the user then sees nothing.
					context.RunOnUiThread(() => {						
						if (!context.IsFinishing)
						{
							try
							{
								alert.Show();
							}
							catch (Java.Lang.Exception) { }
						}
					});
				}				
			}
		}
	}
}
