/*
 * Holds the app's active configuration and decides which copy of it is in use. Config falls back
 * to a built-in default, version 26, which is validated on first read. InitializeAsync may then
 * replace it with the newest archived copy in the local database and, when online, with a newer
 * web copy that is also archived. A candidate is only accepted when its Version is higher than the
 * one currently held. Static helper properties build endpoint URLs and lists from Current.Config,
 * and assigning Config raises PropertyChanged.
 */
using EltaTo.Models;
using EltaTo.DataAccessLayer;
using EltaTo.DataLayer;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using EltaTo.Extensions;
using Newtonsoft.Json;

namespace EltaTo.Managers
{
    /// <summary>
    /// PropertyChanged is raised only for Config, whose setter passes the property name explicitly.
    /// </summary>
    public class ConfigurationManager : INotifyPropertyChanged
    {
        public static ConfigurationManager Current
        {
            get
            {
                // The constructor is private, so this Lazy-backed property is the only way to
                // obtain an instance.
                return _instance.Value;
            }
        }

        /// <summary>
        /// The local database must be ready before the archive can be queried, so its
        /// initialization is awaited first. The database copy is considered before the web copy,
        /// and each comparison uses whatever Config holds at that moment. A web copy therefore wins
        /// only if it beats both the default and any archived version. For example, default 26,
        /// archive 28 and web 27 leave 28 in use and save nothing.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LanritroDatabaseAsync.Initialize().ConfigureAwait(false);

            LogManager.Current.Log("Starting ConfigurationManager Initialization thread");
            try
            {
                // Selects the archived entry with the highest ConfigVersion. FirstOrDefault yields
                // null when the archive is empty, and the check below allows for that.
                var archiveConfig = await ConfigurationArchiveRepository.AsAsyncQueryable().OrderByDescending(x => x.ConfigVersion).FirstOrDefaultAsync().ConfigureAwait(false);
                // Reading Config here builds the default on first use, so an archived copy only
                // wins with a version above 26, or above any value already assigned.
                if (archiveConfig != null && archiveConfig.ConfigVersion > Config.Version)
                {
                    LogManager.Current.Log("Checking db config");
                    // GetConfig returns null for JSON that fails to parse or validate, so a bad
                    // archived entry is skipped and the current config is kept.
                    var config = GetConfig(archiveConfig.ConfigJson);
                    if(config != null)
                    {
                        LogManager.Current.Log("Using db config file");
                        Config = config;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading the archive is only logged, and the web check below
                // still runs.
                LogManager.Current.Log("Failed to read config file from db.", true);
            }



            // The web copy is only requested when the network state is full internet access; any
            // other state keeps the current config.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                LogManager.Current.Log("Checking web config");

                // Exceptions from this fetch are not caught here and propagate to the caller of
                // InitializeAsync.
                var webConfig = await WebApi.Configuration.FindAsync().ConfigureAwait(false);

                // The version is compared with the config in use after the database step, not with
                // the built-in default.
                if (webConfig != null && webConfig.Version > Config.Version)
                {
                    LogManager.Current.Log("Using web Config file");

                    // Assigning through the property setter raises PropertyChanged for Config.
                    Config = webConfig;
                    // The accepted web copy is stored as JSON together with its version, so the
                    // archive query above can load it on later starts without a network call.
                    await new ConfigurationArchive { ConfigVersion = webConfig.Version, DateCreated = DateTime.Now, ConfigJson = JsonConvert.SerializeObject(webConfig) }.SaveAsync().ConfigureAwait(false);
                }
            }

        }


        #region Settings

        /// <summary>
        /// Backed by the static _config, so every instance shares one value.
        /// </summary>
        public Configuration Config
        {
            get
            {
                // The default is built only when nothing is stored. An assigned config is returned
                // as is and never merged with these default values.
                if (_config == null)
                {
                    //Default Config In Code
                    var config = new Configuration
                    {
                        AppProducts = new List<string>
                        {
                            "com.example.app.adfree.nonrenewingsubscription.duration1year",
                            "com.example.app.adfree.nonrenewingsubscription.duration3month",
                            "com.example.app.adfree.subscription.duration1year",
                            "com.example.app.adfree.subscription.duration3month"
                        },
                        Analytics = new AnalyticSettings
                        {
                            Google = new AnalyticsGoogleSettings
                            {
                                Enabled = true,
                                ErrorTracking = false,
                                EventTracking = true,
                                UserLoggedInDimension = 1,
                                UserIsProfessionalDimension = 2,
                                UserHasAdFreeMetric = 1,
                                UserApiMapping = new List<ValueMapping>
                                {
                                    new ValueMapping
                                    {
                                        // Pairs the dotted path user.details.isProfessional with
                                        // dimension 2, the same index set as
                                        // UserIsProfessionalDimension above.
                                        ValueMap = "user.details.isProfessional",
                                        Dimension = 2
                                    },
                                    new ValueMapping
                                    {
                                        ValueMap = "user.details.jobTitleId",
                                        Dimension = 5
                                    },
                                    new ValueMapping
                                    {
                                        ValueMap = "user.details.jobSpecializationId",
                                        Dimension = 6
                                    }
                                }
                            },
                            Xamarin = new AnalyticsXamarinSettings
                            {
                                Enabled = true
                            }
                        },
                        Api = new ApiSettings
                        {
                            Search = new ApiSearchSetting
                            {
                                Url = "/api/search/",
                                Parameter = "q",
                                Mapping = new SearchApiMapping
                                {
                                    Query = "query",
                                    Count = "resultCount",
                                    Section = new SearchApiSection
                                    {
                                        Results = "results",
                                        Heading = "heading",
                                        Items = "items"
                                    },
                                    Item = new SearchApiItem
                                    {
                                        Title = "title",
                                        Subtitle = "subtitle",
                                        Url = "url",
                                        AuxiliaryLink = "auxiliary",
                                        IgnoreItemAttributes = new List<KeyValuePair<string, object>>()
                                        { new KeyValuePair<string, object>("sectionId", 5) } //Product section is 5.  Ignore it based on how that section is called in the api
                                    }
                                }
                            },
                            SearchWeb = new ApiSearchWebSetting
                            {
                                Url = "/search.php",
                                Parameter = "searchterm"
                            },
                            SearchPharmacy = new ApiSearchPharmacySetting
                            {
                                Url = "/api/location/pharmacy/",
                                ParameterLocation = "l",
                                ParameterZip = "z",
                                Mapping = new SearchPharmacyApiMapping
                                {
                                    Results = "pharmacies",
                                    Name = "name",
                                    Address1 = "address_1",
                                    Address2 = "address_2",
                                    City = "city",
                                    State = "state",
                                    Zip = "zip",
                                    Longitude = "longitude",
                                    Latitude = "latitude",
                                    Distance = "distance",
                                    Phone = "phone_number",
                                    Location = "location"
                                }
                            },
                            Transaction = new ApiTransactionSetting
                            {
                                Url = "/api/transaction/",
                                TransactionsParameter = "transactions",
                                OSParameter = "os",
                                Mapping = new ResultApiMapping
                                {
                                    TransactionsInvalid = "transactionsInvalid",
                                    TransactionsValid = "transactionsValid",
                                    TransactionsSaved = "transactionsSaved",
                                    TransactionId = "transactionId",
                                    Duplicates = "duplicates"
                                }
                            },
                            MedNotes = new ApiMedNotesSetting
                            {
                                JsMapping = new MedNotesJsMapping
                                {
                                    Manifest = new MedNotesManifest
                                    {
                                        Data = "SITECONFIG.mednotes.setup.manifest.data",
                                        Url = "SITECONFIG.mednotes.setup.manifest.url"
                                    }
                                }
                            },
                            Log = new ApiLogSetting
                            {
                                Url = "/api/log/"
                            },
                            User = new ApiUserSetting
                            {
                                Url = "/api/user/",
                                UserIdValueMap = "user.userid",
                                UserGuidValueMap = "userguid",
                                NotificationToken = "notificationToken",
                                NotificationPlatform = "notificationPlatform",
                                Transactions = "user.transactions"
                            },
                            Validation = new ApiValidationSetting
                            {
                                Url = "/api/validation/"
                            }
                        },
                        Events = new EventSettings
                        {
                            MemoryWarningEvent = "GALMEREX.NativeApp.memoryWarning"
                        },
                        Contact = new ContactSettings
                        {
                            Email = "apps@medsite.example"
                        },
                        CookieNames = new CookieSettings
                        {
                            ApplicationSource = "appsrc",
                            ApplicationServerVersion = "appversion",
                            UserId = "bb_userid",
                            UserPassword = "bb_password",
                            UserSession = "bb_sessionhash",
                            UserRefresh = "bb_refresh",
                            DisableAdvertising = "remove_ads",
                            HadLoggedin = "hadloggedin"
                        },
                        Navigation = new NavigationSettings
                        {
                            BrowserOnlyPaths = new List<string>
                            {
                                "/forum/",
                                "/health/"
                            },
                            WhiteList = new List<string>
                            {
                                "www.google.com/ads/preferences",
                                "www.google.com/settings/ads",
                                "googleads.g.doubleclick.net/ads/preferences",
                                "ads.youtube.com/ads/preferences",
                                "accounts.youtube.com",
                                "accounts.google.",
                                "adssettings.google.com",
                                "myadcenter.google.com",
                                "preferences-mgr.truste.com",
                                "optout.aboutads.info",
                                "youronlinechoices.eu",
                                "optout.networkadvertising.org",
                                "liveramp.com"
                            }
                        },
                        Version = 26
                    };

                    //Ensure it is valid
                    if (IsValid(config))
                        _config = config;
                    else
                        throw new Exception("Invalid Default Configuration");
                }

                // If IsValid rejected the default, the throw above leaves _config null, so every
                // later read rebuilds the default and throws again.
                return _config;
            }
            set
            {
                // The setter stores any value without calling IsValid and then notifies listeners.
                // Assigning null makes the next read rebuild the default.
                _config = value;
                OnPropertyChanged("Config");
            }
        }

        /// <summary>
        /// Checks that the settings the app relies on are present: a positive Version, non-null
        /// sections, and non-empty strings for the contact email, every cookie name, and the API
        /// URLs, parameters and mappings listed below. It returns false at the first failed check.
        /// Analytics is only checked for null. Navigation, Events, AppProducts, the search
        /// AuxiliaryLink and IgnoreItemAttributes, and the transaction Duplicates mapping are not
        /// checked, so they may be missing in an accepted config.
        /// </summary>
        public static bool IsValid(Configuration config)
        {
            var isValid = true;
            // A null config, such as JsonConvert returns for the JSON text null, fails here, as
            // does a version of zero or below.
            if (config == null || config.Version <= 0)
                return false;

            // Only the Analytics object's presence is required; its Google and Xamarin parts are
            // not inspected.
            if (config.Analytics == null)
                return false;

            // Contact is checked for null before Email is read, so a missing section does not
            // reach the Email access.
            if (config.Contact == null || config.Contact.Email.IsEmpty())
                return false;

            // All eight cookie names are required, including HadLoggedin.
            if (config.CookieNames == null ||
                config.CookieNames.ApplicationSource.IsEmpty() ||
                config.CookieNames.ApplicationServerVersion.IsEmpty() ||
                config.CookieNames.DisableAdvertising.IsEmpty() ||
                config.CookieNames.UserId.IsEmpty() ||
                config.CookieNames.UserPassword.IsEmpty() ||
                config.CookieNames.UserRefresh.IsEmpty() ||
                config.CookieNames.UserSession.IsEmpty() ||
                config.CookieNames.HadLoggedin.IsEmpty())
                return false;

            // Each section is null-checked before its members are read, and || stops at the first
            // true test. The MedNotes manifest Data and Url are rejected if they contain '(' or
            // ')', not only when they are empty.
            if (config.Api == null ||
                config.Api.Search == null ||
                config.Api.Search.Url.IsEmpty() ||
                config.Api.Search.Parameter.IsEmpty() ||
                config.Api.Search.Mapping == null ||
                config.Api.Search.Mapping.Count.IsEmpty() ||
                config.Api.Search.Mapping.Item == null ||
                config.Api.Search.Mapping.Item.Subtitle.IsEmpty() ||
                config.Api.Search.Mapping.Item.Title.IsEmpty() ||
                config.Api.Search.Mapping.Item.Url.IsEmpty() ||
                config.Api.Search.Mapping.Query.IsEmpty() ||
                config.Api.Search.Mapping.Section == null ||
                config.Api.Search.Mapping.Section.Heading.IsEmpty() ||
                config.Api.Search.Mapping.Section.Items.IsEmpty() ||
                config.Api.Search.Mapping.Section.Results.IsEmpty() ||
                config.Api.SearchWeb == null ||
                config.Api.SearchWeb.Url.IsEmpty() ||
                config.Api.SearchWeb.Parameter.IsEmpty() ||
                config.Api.SearchPharmacy == null ||
                config.Api.SearchPharmacy.Url.IsEmpty() ||
                config.Api.SearchPharmacy.ParameterLocation.IsEmpty() ||
                config.Api.SearchPharmacy.ParameterZip.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping == null ||
                config.Api.SearchPharmacy.Mapping.Results.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Name.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Address1.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Address2.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.City.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.State.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Zip.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Latitude.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Longitude.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Distance.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Phone.IsEmpty() ||
                config.Api.SearchPharmacy.Mapping.Location.IsEmpty() ||
                config.Api.User == null ||
                config.Api.User.NotificationToken.IsEmpty() ||
                config.Api.User.NotificationPlatform.IsEmpty() ||
                config.Api.User.Url.IsEmpty() ||
                config.Api.User.UserIdValueMap.IsEmpty() ||
                config.Api.User.UserGuidValueMap.IsEmpty() ||
                config.Api.User.Transactions.IsEmpty() ||
                config.Api.Log == null ||
                config.Api.Log.Url.IsEmpty() ||
                config.Api.MedNotes == null ||
                config.Api.MedNotes.JsMapping == null ||
                config.Api.MedNotes.JsMapping.Manifest == null ||
                config.Api.MedNotes.JsMapping.Manifest.Data.IsEmpty() ||
                config.Api.MedNotes.JsMapping.Manifest.Data.Contains("(") ||
                config.Api.MedNotes.JsMapping.Manifest.Data.Contains(")") ||
                config.Api.MedNotes.JsMapping.Manifest.Url.IsEmpty() ||
                config.Api.MedNotes.JsMapping.Manifest.Url.Contains("(") ||
                config.Api.MedNotes.JsMapping.Manifest.Url.Contains(")") ||
                config.Api.Transaction == null ||
                config.Api.Transaction.Url.IsEmpty() ||
                config.Api.Transaction.TransactionsParameter.IsEmpty() ||
                config.Api.Transaction.OSParameter.IsEmpty() ||
                config.Api.Transaction.Mapping == null ||
                config.Api.Transaction.Mapping.TransactionId.IsEmpty() ||
                config.Api.Transaction.Mapping.TransactionsValid.IsEmpty() ||
                config.Api.Transaction.Mapping.TransactionsInvalid.IsEmpty() ||
                config.Api.Transaction.Mapping.TransactionsSaved.IsEmpty() ||
                config.Api.Validation == null ||
                config.Api.Validation.Url.IsEmpty())
                return false;

            return isValid;
        }

        /// <summary>
        /// Parses JSON into a Configuration and returns it only if it passes IsValid. Parse errors
        /// are swallowed, so null means either malformed JSON or a failed check, and callers cannot
        /// tell which.
        /// </summary>
        public static Configuration GetConfig(string json)
        {
            //Only return if the configuration is valid
            Configuration configurationValidated = null;
            try
            {
                // An exception thrown here lands in the empty catch below, leaving
                // configurationValidated null.
                var newConfig = JsonConvert.DeserializeObject<Configuration>(json);
                if (IsValid(newConfig))
                    configurationValidated = newConfig;
            }
            catch (Exception)
            {
            }
            return configurationValidated;
        }

        public static string SearchUrl
        {
            get
            {
                // String concatenation treats null parts as empty. With the default config this
                // yields /api/search/?q=, and with no search settings at all it yields just ?=.
                return Current.Config?.Api?.Search?.Url + "?" + Current.Config?.Api?.Search?.Parameter + "=";
            }
        }
        public static string TransactionUrl
        {
            get
            {
                // Returns an empty string instead of null when the Transaction section or its URL
                // is missing.
                return Current.Config?.Api?.Transaction?.Url ?? "";
            }
        }
        public static string LogUrl
        {
            get
            {
                // Like TransactionUrl, this falls back to an empty string when the Log section or
                // its URL is missing.
                return Current.Config?.Api?.Log?.Url ?? "";
            }
        }


        /// <summary>
        /// When Navigation is missing, each call returns a fresh empty list, so items added to it
        /// are not kept. When configured, the live list held by Config is returned.
        /// </summary>
        public static List<string> BrowserOnlyPaths { get { return Current.Config?.Navigation?.BrowserOnlyPaths ?? new List<string>(); } }
        /// <summary>
        /// With the default config these are host and path fragments such as accounts.google., not
        /// full URLs.
        /// </summary>
        public static List<string> WhiteListPaths { get { return Current.Config?.Navigation?.WhiteList ?? new List<string>(); } }

        /// <summary>
        /// With default values this yields /api/location/pharmacy/?; the two properties below
        /// append z= or l=, giving for example /api/location/pharmacy/?z=.
        /// </summary>
        public static string SearchPharmacyUrl => Current.Config?.Api?.SearchPharmacy?.Url + "?";
        public static string SearchPharmacyByZipUrl => SearchPharmacyUrl + Current.Config?.Api?.SearchPharmacy?.ParameterZip + "=";
        public static string SearchPharmacyByLocationUrl => SearchPharmacyUrl + Current.Config?.Api?.SearchPharmacy?.ParameterLocation + "=";

        #endregion Settings

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When name is omitted, CallerMemberName fills in the calling member's name.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = "")
        {
            // This does nothing when no listener has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        private ConfigurationManager() { }

        /// <summary>
        /// Lazy in its default mode runs this factory once, thread-safely, on the first access of
        /// Current.
        /// </summary>
        private static readonly Lazy<ConfigurationManager> _instance = new Lazy<ConfigurationManager>(() =>
        {
            var devMgr = new ConfigurationManager();
            return devMgr;
        });

        /// <summary>
        /// Static, so it is shared by every caller through Config. It stays null until the first
        /// read builds the default or a value is assigned.
        /// </summary>
        private static Configuration _config = null;
    }
}
