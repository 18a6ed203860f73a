/*
 * Reports app events, page views and exceptions to an analytics service built once by
 * AnalyticsFactory, and builds a map of dimension numbers to user values from the configured
 * Google field mapping. The manager is a lazily created singleton. Each static Track method
 * refreshes user info through Settings. It forwards to Service only when the user shares stats and
 * a service exists, then logs whether or not it forwarded. UpdateAnalyticsData publishes its
 * result in the shared static AnalyticsUserData.
 */
using System;
using System.Collections.Generic;
using EltaTo.Analytics;
using EltaTo.Extensions;
using EltaTo.Interfaces;
using EltaTo.WebApi;

namespace EltaTo.Managers
{
    public class AnalyticsManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; defers construction, and so the factory lookup, until Current is first
        /// read; with its default mode creation is thread-safe.
        /// </summary>
        private static readonly Lazy<AnalyticsManager> _instance = new Lazy<AnalyticsManager>(() => new AnalyticsManager());
        public static AnalyticsManager Current => _instance.Value;

        /// <summary>
        /// Null when AnalyticsFactory.Create was unset at first access; the Track methods check for
        /// that and then only log.
        /// </summary>
        public readonly IAnalyticsService Service;

        /// <summary>
        /// Stays null until UpdateAnalyticsData runs with Google analytics enabled and at least one
        /// mapping; a later run with that off leaves the previous map in place.
        /// </summary>
        public static Dictionary<int, string> AnalyticsUserData = null;
        public static void UpdateAnalyticsData()
        {
            var googleConfig = ConfigurationManager.Current?.Config?.Analytics?.Google;
            if (googleConfig != null && googleConfig.Enabled && googleConfig.UserApiMapping.Count > 0)
            {
                Dictionary<int, string> data = new Dictionary<int, string>();
                try
                {
                    foreach (var item in googleConfig.UserApiMapping)
                    {
                        // Keys are dimension numbers, so two mappings to the same dimension keep
                        // the later value; a missing or null user field is stored as an empty
                        // string instead.
                        object val = Settings.Current.UserDetail?.GetProperty(item.ValueMap);
                        if (val != null)
                        {
                            data[item.Dimension] = val.ToString();
                        }
                        else
                        {
                            data[item.Dimension] = "";
                        }
                    }

                    var userLoggedInDimension = ConfigurationManager.Current.Config.Analytics.Google?.UserLoggedInDimension ?? -1;
                    if (userLoggedInDimension >= 0)
                    {
                        // bool.ToString gives "True" or "False"; a negative or unset dimension
                        // skips the entry.
                        data[userLoggedInDimension] = Settings.Current.IsLoggedIn.ToString();
                    }

                    var userIsProfessionalDimension = ConfigurationManager.Current.Config.Analytics.Google?.UserIsProfessionalDimension ?? -1;
                    if (userIsProfessionalDimension >= 0)
                    {
                        // Only a professional user gets this entry; for others the dimension is
                        // left out rather than set to False, unless a mapping above already filled
                        // it.
                        if (Settings.Current.IsProfessional)
                        {
                            data[userIsProfessionalDimension] = true.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is reported as a non-fatal exception; the entries gathered
                    // before it are kept and still published below.
                    UserDetails.Cancel();
                    TrackAppException("UpdateUserInfo() Exception: " + ex.Message, false);
                }

                AnalyticsUserData = data;
            }
        }

        private AnalyticsManager()
        {
            if (AnalyticsFactory.Create != null)
            {
                Service = AnalyticsFactory.Create?.Invoke();
            }
        }

        public static void TrackAppEvent(AnalyticEvent anEvent)
        {
            Settings.Current.UpdateUserInfo();
            if (Settings.Current.IsSharingStats && Current.Service != null)
            {
                Current.Service.TrackAppEvent(anEvent);
            }
            LogManager.Current.Log($"App Event {anEvent}");
        }

        public static void TrackAppPage(string pageName)
        {
            Settings.Current.UpdateUserInfo();
            if (Settings.Current.IsSharingStats && Current.Service != null)
            {
                Current.Service.TrackAppPage(pageName);
            }
            LogManager.Current.Log($"App Page {pageName}");
        }

        public static void TrackAppException(string exception, bool isFatal)
        {
            Settings.Current.UpdateUserInfo();
            if (Settings.Current.IsSharingStats && Current.Service != null)
            {
                Current.Service.TrackAppException(exception, isFatal);
            }
            string fatalStr = isFatal ? " - Fatal" : string.Empty;
            LogManager.Current.Log($"App Exception {exception} {fatalStr}", true);
        }

        public static void TrackAppException(Exception exception, bool isFatal = false)
        {
            Settings.Current.UpdateUserInfo();
            if (Settings.Current.IsSharingStats && Current.Service != null)
            {
                Current.Service.TrackAppException(exception, isFatal);
            }
            string fatalStr = isFatal ? " - Fatal" : string.Empty;
            LogManager.Current.Log($"App Exception {exception} {fatalStr}", true);
        }
    }
}
