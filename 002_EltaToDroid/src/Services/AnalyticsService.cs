/*
 * Sends Google Analytics events, screen views and exceptions, gated by the user's IsSharingStats
 * setting and the Google section of the configuration. Initialize must run first: it fills the
 * static GoogleAnalytics instance and tracker that the other methods use, so all instances share
 * one tracker. It also subscribes to settings changes, so advertising-id collection, opt-out and
 * exception reporting follow the sharing setting. TrackUserData adds the user id, custom
 * dimensions and the ad-free metric to a hit only after the user data has changed.
 */
using EltaTo.Interfaces;
using System;
using Android.Gms.Analytics;
using Android.Gms.Analytics.HitBuilders;
using Android.Content;
using EltaTo.Models;
using EltaTo.Analytics;
using System.ComponentModel;
using EltaTo.Managers;

namespace EltaTo.Droid.Services
{
    public class AnalyticsService : IAnalyticsService
	{
		private static GoogleAnalytics _gaInstance;

		private static Tracker  _gaTracker;
		private static AnalyticsService _service;

		public AnalyticsService() {}

		public static AnalyticsService Current => _service ?? (_service = new AnalyticsService()); 

	    public static AnalyticSettings Analytics => ConfigurationManager.Current.Config.Analytics;

	    public void Initialize(Context AppContext = null)
		{
			// The factory creates new instances, and these still use the same static tracker and
			// instance.
			AnalyticsFactory.Create = () => { return new AnalyticsService(); };

		    _gaInstance = GoogleAnalytics.GetInstance(AppContext.ApplicationContext);
		    // Queued hits are dispatched every 20 seconds.
		    _gaInstance.SetLocalDispatchPeriod(20);

			_gaTracker = _gaInstance.NewTracker("UA-00000000-0");

		    if (Settings.Current.IsSharingStats)
		    {
                _gaTracker.EnableExceptionReporting(true);
		    }

		    EnableAdvertisingCollection(Settings.Current.IsSharingStats);

            Settings.Current.PropertyChanged += Current_PropertyChanged;
        }

		/// <summary>
		/// Only IsSharingStats changes are acted on here; other settings changes are ignored.
		/// </summary>
		private void Current_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		    if (e.PropertyName == "IsSharingStats")
		    {
			    EnableAdvertisingCollection(Settings.Current.IsSharingStats);
                _gaTracker.EnableExceptionReporting(Settings.Current.IsSharingStats);
            }
	    }

		//Allow user to change setting
		public void EnableAdvertisingCollection(bool isEnabled)
		{
            _gaTracker.EnableAdvertisingIdCollection(isEnabled && Analytics.Google.Enabled);
            // Opt-out is on when either the user or the configuration disables Google analytics.
            // For example, isEnabled true with Google.Enabled false gives no advertising-id
            // collection and AppOptOut true.
            _gaInstance.AppOptOut = !isEnabled || !Analytics.Google.Enabled;
		} 

		/// <summary>
		/// Track the app event.
		/// </summary>
		/// <param name="anEvent">Anyalytic Event.</param>
		public void TrackAppEvent(AnalyticEvent anEvent)
		{
		  	// An event is sent only when all three switches are on: sharing stats, Google enabled
		  	// and event tracking.
		  	if (Settings.Current.IsSharingStats && Analytics.Google.Enabled && Analytics.Google.EventTracking)
		  	{
		  		using (EventBuilder eventBuilder = new EventBuilder())
				{
					eventBuilder.SetCategory(anEvent.CategoryName);
					eventBuilder.SetAction(anEvent.Action);
					eventBuilder.SetLabel(anEvent.Label);
					if (anEvent.Value != null)
					{
						eventBuilder.SetValue((long)anEvent.Value);
					}

                    // User data is added before Build so it becomes part of this hit.
                    TrackUserData(eventBuilder);

                    _gaTracker.Send(eventBuilder.Build());
				}
		  	}
		}

		/// <summary>
		/// Track the app page.
		/// </summary>
		/// <param name="pageName">Page name.</param>
		public void TrackAppPage(string pageName)
		{
		  	if (Settings.Current.IsSharingStats && Analytics.Google.Enabled)
			{
				// The screen name is set on the tracker itself, so it also stays on later hits
				// sent through it.
				_gaTracker.SetScreenName(pageName);

                using (ScreenViewBuilder screenBuilder = new ScreenViewBuilder())
				{
                    TrackUserData(screenBuilder);

					_gaTracker.Send(screenBuilder.Build());
				}
			}
		}

		/// <summary>
		/// Track the app exception.
		/// </summary>
		/// <param name="ExceptionMessageToTrack">Exception message to track.</param>
		/// <param name="isFatalException">If set to <c>true</c> is fatal exception.</param>
		public void TrackAppException(String ExceptionMessageToTrack, bool isFatalException)
		{
		    TrackAppException(new Exception(ExceptionMessageToTrack), isFatalException);
		}

		/// <summary>
		/// Track the app exception.
		/// </summary>
		/// <param name="ExceptionToTrack">Exception to track.</param>
		/// <param name="isFatalException">If set to <c>true</c> is fatal exception.</param>
		public void TrackAppException(Exception ExceptionToTrack, bool isFatalException)
		{
			if (Analytics.Google.Enabled && Analytics.Google.ErrorTracking && Settings.Current.IsSharingStats)
		  	{
		  		using (ExceptionBuilder exceptionBuilder = new ExceptionBuilder())
				{
					exceptionBuilder.SetDescription(ExceptionToTrack.ToString());
					exceptionBuilder.SetFatal(isFatalException);
                    TrackUserData(exceptionBuilder);
					_gaTracker.Send(exceptionBuilder.Build());
				}
		  	}

            //Attach the event log to the exception data.
            try
            {
                // The event log is attached whether or not the hit was sent, and any failure while
                // attaching it is ignored.
                ExceptionToTrack.Data["EventLog"] = LogManager.Current.ToString();
            }
            catch (Exception) { }
        }

        public void TrackUserData(HitBuilder builder)
        {
            // The changed flag is cleared only when user data exists, so if the data is null the
            // next hit tries again. Custom dimensions go only on the first hit after a change,
            // while the user id set on the tracker stays for later hits.
            if (Settings.Current.HasUserDataChanged)
            {
                if (AnalyticsManager.AnalyticsUserData != null)
                {
                    Settings.Current.HasUserDataChanged = false;

                    if (Settings.Current.UserId != null)
                    {
                        _gaTracker.Set("&uid", Settings.Current.UserId.Value.ToString());
                        _gaTracker.Set("userId", Settings.Current.UserId.Value.ToString());
                    }
                    else
                    {
                        _gaTracker.Set("&uid", "");
                        _gaTracker.Set("userId", "");
                    }

                    foreach (var analyticsUserData in AnalyticsManager.AnalyticsUserData)
                    {

                        builder.SetCustomDimension(analyticsUserData.Key, analyticsUserData.Value);
                    }
                }

                // A missing value falls back to -1, which skips the metric; otherwise the metric
                // records 1 for ad-free users and 0 for everyone else.
                int metric = Analytics.Google?.UserHasAdFreeMetric ?? -1;
                if (metric >= 0)
                {
                    builder.SetCustomMetric(metric, Settings.Current.IsAdFree ? 1 : 0);
                }
            }
        }
    }
}
