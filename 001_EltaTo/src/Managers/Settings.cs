/*
 * Keeps the user's settings in Plugin.Settings, each stored under the name of its property, and
 * raises PropertyChanged when one is written. UpdateUserInfo asks the user API for the signed-in
 * user and sets UserId, UserDetail and IsLoggedIn from the answer. It then refreshes the analytics
 * data and, on a new sign-in, has TransactionManager take the user's id and restore receipts.
 * CheckAdFree derives the ad-free flag and its cookie from those receipts. WebApplications builds
 * the home tiles once from an embedded JSON list and keeps them until ResetWebApplications. The
 * settings rows are rebuilt on every read and filtered by section and login state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Interfaces;
using EltaTo.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings;
using Xamarin.Essentials;

namespace EltaTo.Managers
{
    /// <summary>
    /// The user's settings, kept through Plugin.Settings, with the rows of the settings screen,
    /// the home tiles and the signed-in user's details.
    /// </summary>
    public class Settings : INotifyPropertyChanged
    {
        private static readonly Lazy<Settings> _instance = new Lazy<Settings>(() => new Settings());
        public static Settings Current => _instance.Value;

        public event PropertyChangedEventHandler PropertyChanged;

        private Settings() { }

        #region Stored settings

        /// <summary>
        /// The key defaults to the calling property's name. Renaming a property therefore changes
        /// its stored key, and it reads its default until it is set again.
        /// </summary>
        private static T Get<T>(T defaultValue, [CallerMemberName] string key = "")
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        /// <summary>
        /// PropertyChanged carries the same key, which is the property's name. It is raised only
        /// when AddOrUpdateValue returns true.
        /// </summary>
        private void Set<T>(T value, [CallerMemberName] string key = "")
        {
            if (CrossSettings.Current.AddOrUpdateValue(key, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
        }

        public bool IsAdFree { get => Get(false); set => Set(value); }
        public DateTime AdFreeExpiration { get => Get(DateTime.MinValue); set => Set(value); }
        public string AdFreeProductId { get => Get(""); set => Set(value); }

        public bool IsSharingStats { get => Get(true); set => Set(value); }
        public bool IsSavingSearch { get => Get(true); set => Set(value); }
        public bool IsAutoLogin { get => Get(true); set => Set(value); }
        public bool IsScreenSecured { get => Get(false); set => Set(value); }

        /// <summary>
        /// Until the user sets it, it follows the user details' isProfessional.
        /// </summary>
        public bool IsProfessional
        {
            get => Get(false);
            // Marks the choice as the user's own before storing it. This stops UpdateUserInfoAsync
            // from overwriting it with the server's value.
            set { IsProfessionalSet = true; Set(value); }
        }
        public bool IsProfessionalSet { get => Get(false); set => Set(value); }

        public string PinValue { get => Get(""); set => Set(value); }
        /// <summary>
        /// PIN protection is on whenever a PIN is stored; an empty PinValue turns it off.
        /// </summary>
        public bool IsPinProtected => !PinValue.IsEmpty();

        public bool IsLoggedIn { get => Get(false); set => Set(value); }
        public int? UserId { get => Get<int?>(null); set => Set(value); }
        public string UserGuid { get => Get(Guid.Empty.ToString()); set => Set(value); }

        public string NotificationToken { get => Get(""); set => Set(value); }
        public bool IsNotificationTokenSet => !NotificationToken.IsEmpty();
        public List<string> NotificationSubscriptions { get => Get(new List<string>()); set => Set(value); }

        /// <summary>
        /// Set when the user's id or details change; analytics sends them with its next hit.
        /// </summary>
        public bool HasUserDataChanged { get; set; } = true;

        /// <summary>
        /// The user API's answer for the signed-in user, or null.
        /// </summary>
        public JObject UserDetail { get; set; }

        /// <summary>
        /// Logout, ClearHistory and CheckAdFree skip their calls on it while it is null, but the
        /// database path needs it to be set.
        /// </summary>
        public IContentManager ContentManager { get; set; }

        #endregion

        #region User

        private Task _userInfoTask;

        /// <summary>
        /// Asks the user API who the session cookie belongs to (posting the notification token
        /// with the guid once there is one), and takes the user's id, details and login state from
        /// the answer. Calls made while one runs share it.
        /// </summary>
        public Task UpdateUserInfo()
        {
            // Locks on the static Lazy. A call made while a run is under way gets the same task,
            // so callers arriving together send a single request.
            lock (_instance)
            {
                if (_userInfoTask == null || _userInfoTask.IsCompleted)
                    _userInfoTask = UpdateUserInfoAsync();
                return _userInfoTask;
            }
        }

        private async Task UpdateUserInfoAsync()
        {
            // Without internet access nothing is asked, and the stored state stays as it is.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            // The request and answer paths come from the user API's mapping in the adopted
            // configuration.
            var api = ConfigurationManager.Current.Config.Api.User;
            JObject user;
            // Once a notification token is set, the request is a POST that registers it, together
            // with the guid and the FCM platform, at the paths the configuration maps. Otherwise
            // it is a plain fetch.
            if (IsNotificationTokenSet)
            {
                var registration = new JObject();
                registration.SetProperty(api.UserGuidValueMap, UserGuid);
                registration.SetProperty(api.NotificationToken, NotificationToken);
                registration.SetProperty(api.NotificationPlatform, Constants.NotificationPlatform.FCM.ToString());
                user = await UserDetails.PostAsync(JsonConvert.SerializeObject(registration)).ConfigureAwait(false);
            }
            else
            {
                user = await UserDetails.FetchAsync().ConfigureAwait(false);
            }

            // No answer at all means the request failed, which says nothing about the user.
            if (!user.HasValues)
                return;

            // ToNullInt turns " 42 " into 42 and gives null for a missing or non-numeric id such
            // as "abc". Null means nobody is signed in, and then no details are kept.
            var userId = user.GetProperty(api.UserIdValueMap).ToNullInt();
            var userDetail = userId == null ? null : user;
            // Read before IsLoggedIn is overwritten, so that a change from signed out to signed in
            // can be seen further down.
            var wasLoggedIn = IsLoggedIn;
            // Unchanged only once the analytics data has been built for the user.
            if (userId == UserId && JToken.DeepEquals(userDetail, UserDetail) && AnalyticsManager.AnalyticsUserData != null)
                return;

            // UserId and IsLoggedIn go through Set, which stores them and raises PropertyChanged.
            // UserDetail is held in memory only.
            UserId = userId;
            UserDetail = userDetail;
            IsLoggedIn = userId != null;
            // Until the user has chosen, the preference follows the server's isProfessional, and a
            // missing value reads as false through ToBool. Set is called with the property's key
            // instead of going through the setter, so IsProfessionalSet stays false.
            if (IsLoggedIn && !IsProfessionalSet)
                Set(UserDetail.GetProperty("user.details.isProfessional").ToBool(), nameof(IsProfessional));
            HasUserDataChanged = true;
            // Rebuilds the analytics data now that the user's id and details are stored.
            // HasUserDataChanged is set just before so that the next hit carries them.
            AnalyticsManager.UpdateAnalyticsData();

            // Runs only on a change to signed in. The receipts first take the new user id, and
            // then the user's purchases are restored from the details, in that order.
            if (IsLoggedIn && !wasLoggedIn)
            {
                await TransactionManager.Current.UpdateUserId().ConfigureAwait(false);
                await TransactionManager.Current.RestoreTransactionsFromUserDetails().ConfigureAwait(false);
            }
        }

        public void Logout()
        {
            // When ContentManager is null, only the stored state below is cleared.
            ContentManager?.Logout();
            BaseApi.Current.SessionHashCookie = "";
            UserId = null;
            UserDetail = null;
            IsLoggedIn = false;
            HasUserDataChanged = true;
            // Refreshes the analytics data for the signed-out state, as UpdateUserInfoAsync does
            // after a change.
            AnalyticsManager.UpdateAnalyticsData();
        }

        public void ClearHistory()
        {
            ContentManager?.ClearContent();
        }

        #endregion

        #region Ad free

        /// <summary>
        /// Ad-free while an ad-free receipt is valid and not expired; the remove_ads cookie
        /// follows.
        /// </summary>
        public void CheckAdFree()
        {
            // Among receipts whose product id starts with the ad-free prefix, picks the valid,
            // unexpired one that expires last. IsValid must be true, so a receipt the server has
            // not yet validated (null) does not count. Expiry is compared with UtcNow.
            var receipt = TransactionManager.Current.Receipts
                .Where(r => r.ProductId != null && r.ProductId.StartsWith(Constants.PRODUCT_ID_ADD_FREE_PREFIX)
                            && r.IsValid == true && r.ExpirationDate > DateTime.UtcNow)
                .OrderByDescending(r => r.ExpirationDate)
                .FirstOrDefault();

            IsAdFree = receipt != null;
            // Expiration and product id are written only when a receipt is found. After expiry
            // they keep the last receipt's values while IsAdFree is false.
            if (receipt != null)
            {
                AdFreeExpiration = receipt.ExpirationDate;
                AdFreeProductId = receipt.ProductId;
            }

            var cookieName = ConfigurationManager.Current.Config.CookieNames.DisableAdvertising;
            // When ad-free, the cookie is "1" until the receipt's expiry in UTC. Otherwise it is
            // "0" with a date a month in the past, which expires the cookie.
            if (IsAdFree)
                ContentManager?.AddCookie(cookieName, "1", AdFreeExpiration.ToUniversalTime(), false);
            else
                ContentManager?.AddCookie(cookieName, "0", DateTime.Now.AddMonths(-1), false);
        }

        #endregion

        #region Tiles

        private List<WebApplication> _webApplications;

        /// <summary>
        /// The home tiles from the list shipped with the app (webapplications.json), in the
        /// professional or consumer order; Remove Ads is left out when ad-free.
        /// </summary>
        public List<WebApplication> WebApplications
        {
            get
            {
                // Built on the first read only. IsAdFree and IsProfessional are read at that
                // moment, so later changes to them show only after ResetWebApplications.
                if (_webApplications == null)
                {
                    List<WebApplication> all;
                    using (var stream = typeof(Settings).Assembly.GetManifestResourceStream("EltaTo.webapplications.json"))
                    using (var reader = new StreamReader(stream))
                        all = JsonConvert.DeserializeObject<List<WebApplication>>(reader.ReadToEnd());

                    // Read once into a local so every tile is ordered by the same flag. OrderBy
                    // keeps file order for tiles with equal ordinals, and only the Remove Ads tile
                    // is dropped when ad-free.
                    var isProfessional = IsProfessional;
                    _webApplications = all
                        .Where(app => !(IsAdFree && app.ID == (int)Constants.TYPE_OF_WEBAPP.RemoveAds))
                        .OrderBy(app => isProfessional ? app.OrdinalProfessional : app.OrdinalConsumer)
                        .ToList();
                }
                return _webApplications;
            }
        }

        /// <summary>
        /// Builds the tiles again on the next read, as a new list, and tells the listeners.
        /// </summary>
        public void ResetWebApplications()
        {
            // Listeners that read WebApplications when the event fires get a freshly built list.
            _webApplications = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WebApplications)));
        }

        #endregion

        #region Setting rows

        public enum SettingsSectionType { Basic, Upgrade, Feedback, About, AccountSettings }

        /// <summary>
        /// Names what a row controls. RATE to SEND_LOGS mark the feedback rows, and None marks
        /// plain links.
        /// </summary>
        public enum SettingProperty
        {
            None, IsProfessional, AutomaticLogin, PinProtected, ScreenSecured, SavedSearches, ShareStatistics,
            RATE, PROBLEM, SUGGESTION, SEND_LOGS
        }

        /// <summary>
        /// What a text row does when chosen; NONE marks a row that only shows its value.
        /// </summary>
        public enum SettingAction { NONE, CLEAR_HISTORY, LOGOUT, UPDATE_LOCATION }

        public abstract class ApplicationSetting
        {
            public string Description { get; set; }
            public SettingsSectionType SectionType { get; set; }
            public SettingProperty PropertyType { get; set; }
            public bool RequiresLogin { get; set; }
            public bool IsHideForAnonymous { get; set; }
            public bool IsHideForAuthenticated { get; set; }

            /// <summary>
            /// Each subclass makes a new instance with its own Value (and Action), then lets CopyTo
            /// fill in the shared fields.
            /// </summary>
            public abstract ApplicationSetting CreateCopy();

            /// <summary>
            /// Copies every field declared on ApplicationSetting and returns the copy typed as
            /// given, so CreateCopy can return it directly.
            /// </summary>
            protected T CopyTo<T>(T copy) where T : ApplicationSetting
            {
                copy.Description = Description;
                copy.SectionType = SectionType;
                copy.PropertyType = PropertyType;
                copy.RequiresLogin = RequiresLogin;
                copy.IsHideForAnonymous = IsHideForAnonymous;
                copy.IsHideForAuthenticated = IsHideForAuthenticated;
                return copy;
            }
        }

        /// <summary>A row that opens a page, or does what its PropertyType names.</summary>
        public class LinkSetting : ApplicationSetting
        {
            public string Value { get; set; }
            public override ApplicationSetting CreateCopy() => CopyTo(new LinkSetting { Value = Value });
        }

        public class SwitchSetting : ApplicationSetting
        {
            public bool Value { get; set; }
            public override ApplicationSetting CreateCopy() => CopyTo(new SwitchSetting { Value = Value });
        }

        /// <summary>A row that shows a value, or does its Action.</summary>
        public class TextSetting : ApplicationSetting
        {
            public string Value { get; set; }
            public SettingAction Action { get; set; }
            public override ApplicationSetting CreateCopy() => CopyTo(new TextSetting { Value = Value, Action = Action });
        }

        /// <summary>
        /// Switch rows always go in the Basic section.
        /// </summary>
        private static SwitchSetting Switch(string description, SettingProperty property, bool value)
            => new SwitchSetting { Description = description, SectionType = SettingsSectionType.Basic, PropertyType = property, Value = value };

        private static LinkSetting Link(SettingsSectionType section, string description, string url, SettingProperty property = SettingProperty.None)
            => new LinkSetting { Description = description, SectionType = section, Value = url, PropertyType = property };

        private static TextSetting Text(SettingsSectionType section, string description, string value, SettingAction action)
            => new TextSetting { Description = description, SectionType = section, Value = value, Action = action };

        /// <summary>
        /// A new row on every read, showing the installed app's version string.
        /// </summary>
        public TextSetting VersionSetting => Text(SettingsSectionType.About, "Version", AppInfo.VersionString, SettingAction.NONE);

        /// <summary>
        /// Every row, the account rows for both signed-in and anonymous users among them.
        /// </summary>
        public List<ApplicationSetting> ApplicationSettings
        {
            // Returns a new list of new rows on each read, so the switch values are the stored
            // settings at that moment. Changing a returned row's Value writes nothing back to the
            // settings.
            get
            {
                var account = SettingsSectionType.AccountSettings;
                return new List<ApplicationSetting>
                {
                    Switch("Prefer professional content", SettingProperty.IsProfessional, IsProfessional),
                    Switch("Keep me logged in", SettingProperty.AutomaticLogin, IsAutoLogin),
                    Switch("PIN protection", SettingProperty.PinProtected, IsPinProtected),
                    Switch("Secure background screen", SettingProperty.ScreenSecured, IsScreenSecured),
                    Switch("Save search history", SettingProperty.SavedSearches, IsSavingSearch),
                    Switch("Share statistics", SettingProperty.ShareStatistics, IsSharingStats),
                    Text(SettingsSectionType.Basic, "Clear history", "", SettingAction.CLEAR_HISTORY),
                    Text(SettingsSectionType.Basic, "Notifications", "", SettingAction.UPDATE_LOCATION),
                    new LinkSetting { Description = "Sign in", SectionType = account, Value = WebApplication.GetUrl("/account/login"), IsHideForAuthenticated = true },
                    new LinkSetting { Description = "My account", SectionType = account, Value = WebApplication.GetUrl("/account/"), RequiresLogin = true },
                    new TextSetting { Description = "Log out", SectionType = account, Value = "", Action = SettingAction.LOGOUT, IsHideForAnonymous = true },
                    Link(SettingsSectionType.Upgrade, "Remove ads", Constants.APP_UPGRADE_URL),
                    Link(SettingsSectionType.Upgrade, "Discount card", Constants.APP_DISCOUNT_CARD_URL),
                    Link(SettingsSectionType.Feedback, "Rate this app", "", SettingProperty.RATE),
                    Link(SettingsSectionType.Feedback, "Report a problem", "", SettingProperty.PROBLEM),
                    Link(SettingsSectionType.Feedback, "Make a suggestion", "", SettingProperty.SUGGESTION),
                    Link(SettingsSectionType.Feedback, "Send logs", "", SettingProperty.SEND_LOGS),
                    Link(SettingsSectionType.About, "Privacy policy", WebApplication.GetUrl("/privacy.html")),
                    Link(SettingsSectionType.About, "Terms of use", WebApplication.GetUrl("/terms.html")),
                    VersionSetting
                };
            }
        }

        /// <summary>
        /// Keeps the rows of the given sections and drops those hidden for the current login state;
        /// RequiresLogin is not tested here. When signed in, Sign in (hidden for authenticated
        /// users) is dropped and Log out stays. When anonymous, Log out is dropped and Sign in
        /// stays, and My account stays in both cases.
        /// </summary>
        private List<ApplicationSetting> Section(params SettingsSectionType[] sections)
            => ApplicationSettings.FindAll(s => sections.Contains(s.SectionType)
                                                 && !(IsLoggedIn ? s.IsHideForAuthenticated : s.IsHideForAnonymous));

        /// <summary>
        /// The basic rows and the account rows that fit the login state.
        /// </summary>
        public List<ApplicationSetting> ProfileSettings => Section(SettingsSectionType.Basic, SettingsSectionType.AccountSettings);
        /// <summary>
        /// Each of these calls ApplicationSettings again and so builds fresh rows.
        /// </summary>
        public List<ApplicationSetting> Upgradesettings => Section(SettingsSectionType.Upgrade);
        public List<ApplicationSetting> FeedBacksettings => Section(SettingsSectionType.Feedback);
        public List<ApplicationSetting> AboutSettings => Section(SettingsSectionType.About);

        #endregion
    }
}
