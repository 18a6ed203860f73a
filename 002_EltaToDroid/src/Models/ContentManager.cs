/*
 * Wraps the shared Android WebView cookie store for one fixed domain, alongside local file paths
 * and the wiping of cache, cookies and saved search words. Reads parse the store's cookie string
 * into fresh Cookie objects on each call, so edits to those objects change nothing until they are
 * passed to AddCookie. AddCookie writes them back as cookie strings built by CreateCookie. Logout
 * wipes everything first and then writes a long-lived login marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Android.Webkit;
using EltaTo.Extensions;
using EltaTo.Interfaces;
using EltaTo.Managers;

namespace EltaTo.Droid.Models
{
	public class ContentManager : IContentManager
	{
		public ContentManager()
        {
            // Every instance turns on cookie acceptance for the process-wide cookie manager.
            CurrentCookieManager.SetAcceptCookie(true);
        }

		public string GetLocalFilePath(string filename)
        {
			return GetPersonalPath(filename);
		}

		public static String GetPersonalPath (String filename)
		{
			string path = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
            return Path.Combine(path, filename);
		}

        public static Android.Webkit.CookieManager CurrentCookieManager
		{
			get { return Android.Webkit.CookieManager.Instance; }
		}

		public List<Cookie> GetCookies()
		{
			return Cookies;
		}

		/// <summary>
		/// Builds the list anew on each get from a string such as "a=1; b=x=y", giving a with value
		/// 1 and b with the URL-encoded form of x=y. The store returns only names and values, so
		/// Expires is a fixed one day ahead, not the real expiry. A null string gives an empty
		/// list.
		/// </summary>
		public static List<Cookie> Cookies
		{
			get
			{
				var cookies = new List<Cookie>();
                
				var cookiesToManage = CurrentCookieManager.GetCookie("https://.medref.example");
				if (cookiesToManage != null)
				{
					var rawCookies = cookiesToManage.Split(';');

					foreach (var rawCookie in rawCookies)
					{
						// Split at the first '=' only, so a value may contain '='; a piece with no
						// '=' has no name and is skipped.
						var keyValue = rawCookie.Split(new[] { '=' }, 2);
						if (keyValue.Length < 2) continue;
						cookies.Add(new Cookie { 
							Name = keyValue[0].Trim(), 
							Value = WebUtility.UrlEncode(keyValue[1].Trim()),
							Domain = ".medref.example",
							Expires = DateTime.Now.AddDays(1)
						});
					}
				}

				return cookies;
			}
		}

		public static List<Cookie> DrugsComCookies
		{
			get { return Cookies; }
		}

		public static List<Cookie> PersistentCookies
		{
            get { return Cookies.FindAll((item) => item.Name == ConfigurationManager.Current.Config.CookieNames.ApplicationSource || item.Name == ConfigurationManager.Current.Config.CookieNames.ApplicationServerVersion); }
		}

        public void AddCookie(string name, string value, DateTime expires, bool isSecure)
        {
            var Cookie = new Cookie()
            {
                Name = name,
                Value = value,
                Expires = expires,
                Path = "/",
                Version = 0,
                Domain = ".medref.example",
                Secure = isSecure
            };

            AddCookie(Cookie);
        }

		public void AddCookie(Cookie cookie)
		{
            // The cookie's domain serves as the URL argument that SetCookie stores the cookie
            // under.
            CurrentCookieManager.SetCookie(cookie.Domain, CreateCookie(cookie.Name, cookie.Value, cookie.Expires, cookie.Domain, cookie.Secure));
		}

		/// <summary>
		/// Produces a string of the form name=value; Domain=domain; Path=/; Expires =date; with the
		/// date in UTC in the pattern shown, and appends secure=true; when isSecure is set.
		/// </summary>
		public static string CreateCookie(string name, string value, DateTime expires, string domain, bool isSecure)
		{
			var cookie = name.Replace("'", "'") + "=" + value + "; "
				+ "Domain=" + domain + "; "
				+ "Path=/; "
                + "Expires =" + expires.ToUniversalTime().ToEnFormattedString("ddd, d MMM yyyy HH:mm:ss UTC") + ";";

			if (isSecure)
			{
				cookie += "secure=true;";
			}

			return cookie;
		}


		public string GetCookieValue(string key)
		{
            // Returns null when no cookie has that name; a found value is URL-encoded, as Cookies
            // stores it.
            return Cookies.Find((item) => item.Name == key)?.Value;
		}

		public void DeleteCookie(Cookie cookie)
		{
			// Old cookies, inner webview couldn't clean them.
			cookie.Value = "";
            cookie.Expires = DateTime.Now.AddMinutes(1);
			AddCookie(cookie);

			// Cookie above fixes cookie leak on android inner webview. Remove cookies after that.
			cookie.Expires = DateTime.Now.AddDays(-10);
			cookie.Expired = true;
            AddCookie(cookie);

			// Drops the past-dated entry and writes the store to persistent storage.
			CurrentCookieManager.RemoveExpiredCookie();
			CurrentCookieManager.Flush();
		}

        public bool IsAppSrcCookieSetForUrl()
        {
            return !GetCookieValue(ConfigurationManager.Current.Config.CookieNames.ApplicationSource).IsEmpty();
        }

        public bool IsAppVersionCookieSetForUrl()
        {
            return !GetCookieValue(ConfigurationManager.Current.Config.CookieNames.ApplicationServerVersion).IsEmpty();
        }

		private void ClearCache()
		{
			// Deletes each file and subdirectory of the temp directory but keeps the directory
			// itself. A failure is logged and the loop moves on, so one locked entry does not stop
			// the rest.
			String cachePath = Path.GetTempPath();
			if (Directory.Exists(cachePath))
			{
				var dir = new DirectoryInfo(cachePath);
				var files = dir.GetFiles();

				foreach (var file in files)
				{
                    try
                    {
                        file.Delete ();
                    }
                    catch (Exception ex)
                    {
						LogManager.Current.Log("Failed to remove " + file.DirectoryName + "/" + file.Name + ". Error: " + ex.Message, true);
                    }
				}

				var directories = dir.GetDirectories();
				foreach (var directory in directories)
				{
					try
					{
						directory.Delete(true);
					}
					catch (Exception ex)
					{
						LogManager.Current.Log("Failed to remove " + directory.FullName + ". Error: " + ex.Message, true);
					}
				}
            }
		}

		public void ClearContent()
		{
			ClearCache ();
			CurrentCookieManager.RemoveAllCookies (null);
			EltaTo.Models.UserSearchWord.DeleteAll();
		}

        public void Logout()
        {
            ClearContent();

            var cookieNames = ConfigurationManager.Current.Config.CookieNames;
            // Runs after ClearContent, which removes all cookies, so the marker survives.
            // default(bool) makes it non-secure, and it lasts ten years.
            AddCookie(cookieNames.HadLoggedin, "1", DateTime.Now.AddYears(10), default(bool));
        }
    }
}
