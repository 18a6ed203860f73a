using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Tasks;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Firebase.Messaging;
using EltaTo.Managers;

namespace EltaTo.Droid.Notifications
{
    /// <summary>
    /// Process-wide singleton that registers the device for Firebase Cloud Messaging and keeps
    /// topic subscriptions in step with the stored list and the ad-free flag.
    /// </summary>
    public class NotificationManager
    {
        private static NotificationManager _notificationManager;

        private NotificationManager()
        {
        }

        /// <summary>
        /// Lazily created on first access without a lock, so two threads touching it first at the
        /// same moment could each build an instance.
        /// </summary>
        public static NotificationManager Current => _notificationManager ?? (_notificationManager = new NotificationManager());

        /// <summary>
        /// Register device for Google Firebase Cloud Messaging.
        /// </summary>
        public void Register()
        {
            try
            {
                // With no stored token, the token is fetched asynchronously and the listener
                // subscribes once it arrives; with a token already set, topics are synced straight
                // away.
                if (!Settings.Current.IsNotificationTokenSet)
                {
                    LogManager.Current.Log("Calling InstanceID.GetToken", false);

                    // If the user has already been subscribed, don't bother getting
                    // the token. They won't receive a notification.
                    FirebaseMessaging.Instance.GetToken()
                                    .AddOnCompleteListener(new OnCompleteListener());
                }
                else
                {
                    // Runs on every registration call, so a change in ad-free status since the
                    // last launch is picked up here.
                    Subscribe();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pushes the freshly stored token to the app server through the user info update.
        /// </summary>
        public void SendRegistrationToAppServer()
        {
            Settings.Current.UpdateUserInfo();
        }

        /// <summary>
        /// Subscribe to topic.
        /// Does not subscribe if previously subscribed.
        /// If not, adds topic to new list of subscriptions
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="oldSubscriptions"></param>
        /// <param name="newSubscriptions"></param>
        private void SubscribeToTopic(string topic, List<string> oldSubscriptions, List<string> newSubscriptions)
        {
            // Only subscribe if it has not been previously added.
            // This does not mean the user is not subscribed.
            if (!oldSubscriptions.Contains(topic))
            {
                // The subscription call is not awaited or checked, so the topic is recorded as
                // subscribed even if the request later fails.
                FirebaseMessaging.Instance.SubscribeToTopic(topic);
            }

            // Add it to list of new subscriptions, it was valid.
            newSubscriptions.Add(topic);
        }

        /// <summary>
        /// Unsubscribe from topic if subscriped.
        /// If previously subscribed, unsubscribed. 
        /// Does not add it to a list of new subscriptions
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="oldSubscriptions"></param>
        private void UnSubscribeToTopic(string topic, List<string> oldSubscriptions)
        {
            // Only unsubscribe if it has been previously added.
            if (oldSubscriptions.Contains(topic))
            {
                // Only topics recorded in the old list are unsubscribed; a topic never recorded is
                // left alone.
                FirebaseMessaging.Instance.UnsubscribeFromTopic(topic);
            }

            // Do not add to new subscriptions, it is being unsubscribed.
        }

        /// <summary>
        /// Process subscriptions for topics.
        /// This method handles subscribing and unsubscribing
        /// from topics and updates existing subscriptions appropritely.
        /// 
        /// Note: Once a user is subscribed to a topic,
        /// they will always be subscribed unless they uninstall
        /// the application. This is even after they set to not
        /// allow notifications, etc.
        /// However, we will not process setting 'not subscribed'
        /// for previous topics.
        /// </summary>
        public void Subscribe()
        {
            // Do not allow these to run at the same time.
            lock (this)
            {
                // Any failure leaves the stored subscription list unchanged, so the next call
                // retries against the same old list.
                try
                {
                    var substring = Settings.Current.NotificationToken;
                    if (!Settings.Current.IsNotificationTokenSet)
                    {
                        // Should never happen.
                        LogManager.Current.Log("Registration token not set");
                        return;
                    }

                    // Topics dropped from both constant lists are neither unsubscribed nor kept,
                    // so they silently fall out of the stored list.
                    var oldSubscriptions = Settings.Current.NotificationSubscriptions;
                    
                    // New list of subcriptions to be saved
                    var newSubscriptions = new List<string>();

                    // These are the topics that every app should be subscribed to
                    foreach (var subscription in EltaTo.Constants.NOTIFICATION_TOPICS)
                    {
                        SubscribeToTopic(subscription, oldSubscriptions, newSubscriptions);
                    }

                    // These are the topics that are specific to Android
                    foreach (var subscription in Droid.Constants.NOTIFICATION_TOPICS)
                    {
                        SubscribeToTopic(subscription, oldSubscriptions, newSubscriptions);
                    }

                    // Determine if they have premium
                    if (Settings.Current.IsAdFree)
                    {
                        // Exactly one of the two ad-free topics ends up in the new list, and the
                        // opposite one is unsubscribed if it was recorded before.
                        SubscribeToTopic("android_has_adfree", oldSubscriptions, newSubscriptions);
                        UnSubscribeToTopic("android_has_no_adfree", oldSubscriptions);
                    }
                    else
                    {
                        SubscribeToTopic("android_has_no_adfree", oldSubscriptions, newSubscriptions);
                        UnSubscribeToTopic("android_has_adfree", oldSubscriptions);
                    }

                    // Saving the rebuilt list means the next run compares against exactly the
                    // topics chosen here.
                    Settings.Current.NotificationSubscriptions = newSubscriptions;
                }
                catch (Exception)
                {
                    LogManager.Current.Log("Failed to get a registration token");
                }
            }
        }
    }

    /// <summary>
    /// Receives the token fetch result and, on a new token, stores it, sends it to the server and
    /// then syncs topics.
    /// </summary>
    public class OnCompleteListener : Java.Lang.Object, IOnCompleteListener
    {
        public void OnComplete(Task task)
        {
            try
            {
                // If the registration was successful
                if (task.IsSuccessful && task.Result != null)
                {
                    var token = task.Result.ToString();
                    // An unchanged token ends the work here, so neither the server update nor the
                    // topic sync runs again.
                    if (Settings.Current.NotificationToken == token)
                    {
                        // We already have the key, no need to update anything.
                        // Other methods handle subscriptions.
                        return;
                    }

                    // The token must be stored before Subscribe runs, which returns early while no
                    // token is set.
                    Settings.Current.NotificationToken = token;
                    LogManager.Current.Log("FCM Registration Token received");
                    NotificationManager.Current.SendRegistrationToAppServer();
                    NotificationManager.Current.Subscribe();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
