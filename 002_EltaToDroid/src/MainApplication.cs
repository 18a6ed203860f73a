using System;
using System.Threading.Tasks;
using Android.App;
using Android.Runtime;
using EltaTo.Droid.Managers;
using EltaTo.Droid.Services;
using EltaTo.Helpers;
using EltaTo.Managers;

namespace EltaTo.Droid
{
    /// <summary>
    /// The app's one-time start: the file and analytics services, the content manager, the saved
    /// log, then the configuration, purchases and notifications in the background.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        /// <summary>
        /// The background part of the start.
        /// </summary>
        public static Task Initialization { get; private set; } = Task.CompletedTask;

        public override void OnCreate()
        {
            base.OnCreate();

            // Both factories must be set before the first log line creates the managers.
            FileService.Current.Initialize();
            AnalyticsService.Current.Initialize(this);

            Settings.Current.ContentManager = new ContentManager();
            LogManager.Current.RestoreLog();
            LogManager.Current.Log("Application started");

            Initialization = Task.Run(async () =>
            {
                await ConfigurationManager.Current.InitializeAsync().ConfigureAwait(false);
                await PurchaseManager.Current.InitializeAsync().ConfigureAwait(false);
                Notifications.NotificationManager.Current.Register();
            });
            Initialization.ContinueWith(TaskHelper.ExceptionHandler, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
