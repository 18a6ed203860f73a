using System;
using Android.App;
using EltaTo.Managers;
using Firebase.Messaging;

namespace EltaTo.Droid.Notifications
{
    /// <summary>
    /// Does the same token bookkeeping as GalmerexGcmListenerService.OnNewToken, so either service
    /// can record a new token.
    /// </summary>
    [Service(Exported = true), IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    class GalmerexInstanceIDListenerService : FirebaseMessagingService
    {
        public override void OnNewToken(string refreshedToken)
        {
            LogManager.Current.Log("FCM Registration Token from FirebaseMessagingService: " + refreshedToken);

            // An unchanged token is ignored, so the subscription is not repeated.
            if (Settings.Current.NotificationToken == refreshedToken) { return; }

            Settings.Current.NotificationToken = refreshedToken;
            NotificationManager.Current.SendRegistrationToAppServer();
            NotificationManager.Current.Subscribe();
        }
    }
}
