/*
 * Gathers the app's fixed settings in one static class: server host and API path, log, cache and
 * database names, webview settings, in-app product identifiers, notification topics and a
 * JavaScript template for webview events. Apart from GetGalmerexApiKey, which builds its value
 * through Security.Unify each time it is called, every member is a constant or read-only value
 * that callers read directly.
 */
using System.Collections.ObjectModel;
using EltaTo.Helpers;

namespace EltaTo
{
    [Preserve(AllMembers = true)]
    public static class Constants
    {
        // URLs for core resources
        public const string BASE_URL = @"www.medguide.example";
        public const string URL_APP_CONFIG = "/api/config/dcuber/";

        /// <summary>
        /// Multiply kilometres by this to get miles, e.g. 10 km × 0.621371192 = 6.21371192 miles.
        /// </summary>
        public const double KM_TO_MILES = 0.621371192;
        public const int APP_MAX_LOG_STACK = 70;

        public const string APP_LOG_NAME = "app.log";
        public const int DEFAULT_LOG_DELAY = 5000;

        public const string APP_SERVER_VERSION = "3";
        public const string APP_CACHE_FILE_PREFIX = "com.drugs.app.";
        public const string APP_DOMAIN = ".medguide.example";
        /// <summary>
        /// Regular expression with three alternatives, none anchored at the end, so any path
        /// containing /mednotes/ping, /mednotes/form or /mednotes/api matches whatever follows.
        /// </summary>
        public const string MED_NOTES_EXCLUSION = "(.*/mednotes/ping)|(.*/mednotes/form.*)|(.*/mednotes/api.*)";

        public const string APP_WEBVIEW_REDIRECT_PARAM = "nexturl";
        public const string APP_DATABASE_NAME = "eltato.db";
        public const string APP_UPGRADE_URL = "eltato://upgrade";
        public const string APP_DISCOUNT_CARD_URL = "/discount-card";


        public const int APP_WEBVIEW_TIMEOUT = 600;

        // This is key used for social authentication callbacks
        public const string APP_AUTHENTICATION_CALLBACK_SCHEME = "dcuber";

        public const int DEFAULT_AUTOCOMPLETE_DELAY = 200;
        public const int DEFAULT_ANALYTICS_DISPATCH = 20;

        // add free product ids
        public const string PRODUCT_ID_ADD_FREE_PREFIX = "com.drugs.app.adfree.";
        public const string PRODUCT_ID_IOS_AD_FREE_1WEEK = "com.drugs.app.adfree.nonrenewingsubscription.duration1week";
        public const string PRODUCT_ID_IOS_AD_FREE_1YEAR = "com.drugs.app.adfree.nonrenewingsubscription.duration1year";
        public const string PRODUCT_ID_IOS_AD_FREE_3MONTHS = "com.drugs.app.adfree.nonrenewingsubscription.duration3month";
        public const string PRODUCT_ID_ANDROID_AD_FREE_1WEEK = "com.drugs.app.adfree.subscription.duration1week";
        public const string PRODUCT_ID_ANDROID_AD_FREE_1YEAR = "com.drugs.app.adfree.subscription.duration1year";
        public const string PRODUCT_ID_ANDROID_AD_FREE_1YEAR_0099 = "com.drugs.app.adfree.subscription.duration1year.0099";
        public const string PRODUCT_ID_ANDROID_AD_FREE_3MONTHS = "com.drugs.app.adfree.subscription.duration3month";

        public const string VALIDATION_SERVICE_AD_FREE = "adfree";

        public static string GetGalmerexApiKey() {
            // Passes eight key parts and an ordering array to Security.Unify and returns its
            // result; the ordering array names each index 0 to 7 exactly once, matching the eight
            // parts.
            return Security.Unify(
                new string[] {
                "API_KEY_PART_1",
                "API_KEY_PART_2",
                "API_KEY_PART_3",
                "API_KEY_PART_4",

                "API_KEY_PART_5",
                "API_KEY_PART_6",
                "API_KEY_PART_7",
                "API_KEY_PART_8"
                },

                new int[] { 6, 3, 0, 7, 1, 4, 5, 2 }
            );
        }

        public enum TYPE_OF_WEBAPP
        {
            /// <summary>
            /// Numbering starts at 1, so members run from 1 to 21 (CompareDrug = 21) and 0 is no
            /// named member; inserting a member shifts every later value.
            /// </summary>
            Dosage = 1,
            DrugsAZ,
            DrugsCondition,
            FdaAlerts,
            FdaMonographs,
            HealthProfessionals,
            ResourceList,
            InteractionsConsumer,
            InteractionsPro,
            MyMedList,
            PhoneticSearch,
            PillId,
            Pregnancy,
            PriceGuide,
            SideFX,
            Questions,
            SymptomChecker,
            RemoveAds,
            DrugsClass,
            DiscountCard,
            CompareDrug
        }

        /// <summary>
        /// One-entry list wrapped read-only, so callers cannot add or remove topics.
        /// </summary>
        public static readonly ReadOnlyCollection<string>
           NOTIFICATION_TOPICS = new ReadOnlyCollection<string>(new string[] { "global" });

        public enum NotificationPlatform
        {
            GCM, FCM
        }

        /// <summary>
        /// Composite format string where {0} is the event name, {1} the detail value, and doubled
        /// braces become literal braces, e.g. "ready" and "1" give try{document.dispatchEvent(new
        /// CustomEvent('ready', {detail: {value: '1'}}));}catch(exp){}.
        /// </summary>
        public const string WEBVIEW_FUNCTION_TRIGGER_EVENT = "try{{document.dispatchEvent(new CustomEvent('{0}', {{detail: {{value: '{1}'}}}}));}}catch(exp){{}}";
    }
}
