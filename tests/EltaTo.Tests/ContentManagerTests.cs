/*
 * Checks how ContentManager writes, reads, checks, deletes and logs out of the app's cookies on
 * Android's CookieManager, with the cookie names taken from the built-in configuration.
 */
using System;
using System.Linq;
using Android.Webkit;
using EltaTo.Droid.Managers;
using EltaTo.Managers;
using Xunit;

namespace EltaTo.Tests
{
    public class ContentManagerTests
    {
        [Fact]
        public void AppCookies_AreWrittenAndFoundOnTheSiteDomain_AndLogoutKeepsHadLoggedIn()
        {
            // Clearing Config makes the cookie names come from the built-in configuration.
            ConfigurationManager.Current.Config = null;
            var names = ConfigurationManager.Current.Config.CookieNames;
            var content = new ContentManager();
            // All cookies are removed first, so cookies left by earlier tests cannot make the
            // first assertion pass by accident.
            CookieManager.Instance.RemoveAllCookies(null);

            Assert.False(content.IsAppSrcCookieSetForUrl());
            content.AddCookie(names.ApplicationSource, "DCUBERA", DateTime.Now.AddYears(1), false);
            // The version cookie is written as "2" on purpose, so the check further down can show
            // that a version other than Constants.APP_SERVER_VERSION does not count as set.
            content.AddCookie(names.ApplicationServerVersion, "2", DateTime.Now.AddYears(1), false);
            content.AddCookie(names.UserSession, "abc", DateTime.Now.AddYears(1), false);

            // Written for the site's domain, so the site's pages get them and BaseApi sends them.
            Assert.Contains("appsrc=DCUBERA", CookieManager.Instance.GetCookie("https://www.medref.example/page"));
            Assert.Null(CookieManager.Instance.GetCookie("https://other.example/"));
            Assert.All(content.GetCookies(), c => Assert.Equal(".medref.example", c.Domain));
            Assert.True(content.IsAppSrcCookieSetForUrl());
            Assert.Equal("abc", content.GetCookieValue(names.UserSession));
            // A nameless cookie (no '=') is left out and the others are still read.
            CookieManager.Instance.SetCookie(".medref.example", "standalone");
            Assert.Equal("abc", content.GetCookieValue(names.UserSession));

            // Only the current API version counts as set.
            Assert.False(content.IsAppVersionCookieSetForUrl());
            // Writing the cookie again under the same name replaces the old value.
            content.AddCookie(names.ApplicationServerVersion, Constants.APP_SERVER_VERSION, DateTime.Now.AddYears(1), false);
            Assert.True(content.IsAppVersionCookieSetForUrl());

            // An expired cookie is removed.
            content.DeleteCookie(content.GetCookies().First(c => c.Name == names.ApplicationSource));
            Assert.Null(content.GetCookieValue(names.ApplicationSource));

            // After logout only HadLoggedin remains, and its value is "1".
            content.Logout();
            Assert.Equal(new[] { names.HadLoggedin }, content.GetCookies().Select(c => c.Name));
            Assert.Equal("1", content.GetCookieValue(names.HadLoggedin));
        }
    }
}
