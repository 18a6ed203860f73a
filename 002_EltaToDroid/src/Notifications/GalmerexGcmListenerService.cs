/*
 * Receives Firebase Cloud Messaging callbacks. A new token is saved to settings and then
 * registered with the app server and topic subscriptions. An incoming message is filtered by the
 * user's ad-free state, turned into a NotificationMessage and posted as a system notification. The
 * intent that the notification opens is also started at once. Settings.Current holds the shared
 * state: the stored token, the ad-free flag, and the PIN and auto-login flags that decide
 * lock-screen visibility.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using EltaTo.Analytics;
using EltaTo.Droid.Models;
using EltaTo.Extensions;
using EltaTo.Managers;
using Firebase.Messaging;

namespace EltaTo.Droid.Notifications
{
    /// <summary>
    /// Service to handle teh reception of GCM messages.
    /// </summary>
    [Service(Exported = true)]
    [IntentFilter(new String[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class GalmerexGcmListenerService : FirebaseMessagingService
    {
        /// <summary>
        /// Called when new token received
        /// </summary>
        /// <param name="token">Token.</param>
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            System.Console.WriteLine("NEW_TOKEN", token);
            LogManager.Current.Log("FCM Registration Token: " + token);

            // An unchanged token returns early, so the server registration and topic subscription
            // are not repeated each time Firebase reports the same token.
            if (Settings.Current.NotificationToken == token)
            {
                return;
            }

            // The token is saved before the registration and subscription calls run.
            Settings.Current.NotificationToken = token;
            NotificationManager.Current.SendRegistrationToAppServer();
            NotificationManager.Current.Subscribe();
        }

        /// <summary>
        /// Called when a message is received.
        /// </summary>
        /// <param name="message">Message.</param>
        public override void OnMessageReceived(RemoteMessage message)
        {
            string to = message.From;
            // A message sent to a topic meant for the other ad-free state is dropped without a
            // notification or an analytics event.
            if (ValidateAd(to))
            {
                // A data-only message has no notification, and so no title or body.
                Firebase.Messaging.RemoteMessage.Notification r = message.GetNotification();

                // A missing url or summary key leaves an empty string, which SendNotification
                // treats as no link and no expanded style.
                var url = "";
                if (message.Data.ContainsKey("url"))
                    url = message.Data["url"];

                var summary = "";
                if (message.Data.ContainsKey("summary"))
                    summary = message.Data["summary"];

                var msg = new NotificationMessage()
                {
                    Title = r?.Title,
                    Body = r?.Body,
                    To = message.To,
                    Url = url,
                    Summary = summary,
                    Icon = NotificationMessage.IconType.Default
                };

                Android.Util.Log.Debug("GalmerexGcmListenerService", $"Data: {message.Data.ToString()}");

                AnalyticsManager.TrackAppEvent(
                        new AnalyticEvent(AnalyticEvent.Category.Notifications_Remote, msg.Title));

                SendNotification(msg);
            }
        }

        /// <summary>
        /// Determine is the new message should have an Ad or not
        /// </summary>
        /// <param name="to">String of topic channel</param>
        /// <returns>true if for the user, false otherwise</returns>
        private bool ValidateAd(string to)
        {
            // The sender is checked by substring. An ad-free user drops anything whose sender
            // contains android_has_no_adfree, and a user without ad-free drops anything containing
            // android_has_adfree; every other sender passes. For example,
            // /topics/android_has_adfree is shown only when IsAdFree is true.
            bool validated = true;
            if (Settings.Current.IsAdFree && to.Contains("android_has_no_adfree"))
            {
                validated = false;
            }
            else if (!Settings.Current.IsAdFree && to.Contains("android_has_adfree"))
            {
                validated = false;
            }

            return validated;
        }

        /// <summary>
        /// Handles sending of the notification message
        /// </summary>
        /// <param name="message">Message.</param>
        private void SendNotification(NotificationMessage message)
        {
            // The id packs month, day, hour and minute into one integer: March 14 at 09:05 gives
            // 3*1000000 + 14*10000 + 9*100 + 5 = 3140905. Two messages in the same minute share
            // the id, so the second replaces the first notification and, through UpdateCurrent,
            // the pending intent's extras.
            int notificationId = DateTime.Now.Month *1000000 + DateTime.Now.Day * 10000
                + DateTime.Now.Hour * 100 + DateTime.Now.Minute;
            var intent = new Intent(this, typeof(MainActivity));

            const ActivityFlags flags = ActivityFlags.ClearTop | ActivityFlags.NewTask;
            intent.AddFlags(flags);
            // Extras are attached only when there is a url, so a notification without one just
            // opens MainActivity.
            if (!message.Url.IsEmpty())
            {
                intent.PutExtra("notificationurl", message.Url);
                intent.PutExtra("notificationId", notificationId);
                intent.PutExtra("title", message.Title);
                intent.PutExtra("message", message.Body);
            }
             
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, notificationId, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            const string channelId = "galmerex_notification_channel";
            var color = ContextCompat.GetColor(this, EltaTo.Droid.Resource.Color.material_red);
            var notificationBuilder = new NotificationCompat.Builder(this, channelId)
                                    .SetContentTitle(message.Title)
                                    .SetContentText(message.Body)
                                    .SetAutoCancel(true)
                                    .SetDefaults((int)NotificationDefaults.All)
                                    .SetContentIntent(pendingIntent)
                                    .SetColor(color);

            // With a summary, the expanded notification shows the full body in BigTextStyle with
            // the summary line; otherwise the single-line content text stays.
            if (!message.Summary.IsEmpty())
            {
                var style = new NotificationCompat.BigTextStyle();
                style.BigText(message.Body);
                style.SetSummaryText(message.Summary);

                notificationBuilder.SetStyle(style);
            }
            else{
                notificationBuilder.SetContentText(message.Body);
            }
            notificationBuilder.SetSmallIcon(Resource.Drawable.ddcnotify);
           
            // Secret visibility hides the notification from a secure lock screen whenever the app
            // needs a PIN or a fresh login.
            if ( Settings.Current.IsPinProtected || !Settings.Current.IsAutoLogin)
            {
                notificationBuilder.SetVisibility((int)NotificationVisibility.Secret);
            }
            else
            {
                notificationBuilder.SetVisibility((int)NotificationVisibility.Public);
            }

            var notificationManager = (Android.App.NotificationManager)GetSystemService(NotificationService);

            notificationManager.Notify(notificationId, notificationBuilder.Build());

            // The intent is launched straight away as well as being posted; starting it from
            // ApplicationContext relies on the NewTask flag added above.
            this.ApplicationContext.StartActivity(intent);
        }
    }
}
