using System;

namespace EltaTo.Droid.Models
{
    /// <summary>
    /// Describes a push notification: target device, display text, icon and a link to open on tap.
    /// </summary>
    public class NotificationMessage
    {
        /// <summary>
        /// Default is the only icon value, so every message uses the default icon.
        /// </summary>
        public enum IconType
        {
            Default
        }

        /// <summary>
        /// The device identifier of the device to send notification to.
        /// </summary>
        public String To { get; set; }

        /// <summary>
        /// The title to display for the notification, if one is to be displayed.
        /// In Firebase it would look like you could use a more complicated data class for notifications.
        /// More info <a href="https://firebase.google.com/docs/cloud-messaging/http-server-ref#notification-payload-support">here</a>.
        /// </summary>
        public String Title { get; set; }

        /// <summary>
        /// The body to display, if a notification is to be displayed.
        /// </summary>
        public String Body { get; set; }

        /// <summary>
        /// The optional summary si display, if a notification is to be displayed.
        /// </summary>
        public String Summary { get; set; }

        /// <summary>
        /// The icon to use when displaying the notificaition; default is used.
        /// </summary>
        public IconType Icon { get; set; }

        /// <summary>
        /// The url to open when notification is selected.
        /// </summary>
        public String Url { get; set; }
    }
}
