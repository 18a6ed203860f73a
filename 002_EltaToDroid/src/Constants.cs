using System;
using System.Collections.ObjectModel;

namespace EltaTo.Droid
{
    /// <summary>
    /// Android-only constants; the shared ones are in EltaTo.Constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Start of Unix time, in UTC.
        /// </summary>
        public static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Notification topics every Android install subscribes to, beside the shared ones.
        /// </summary>
        public static readonly ReadOnlyCollection<string> NOTIFICATION_TOPICS = new ReadOnlyCollection<string>(new[] { "android" });
    }

    /// <summary>
    /// Request codes of screens started for a result.
    /// </summary>
    public enum UIDestinationType
    {
        Lock = 2
    }
}
