/*
 * Starts the feedback flows from an activity: the store page for rating, and a prefilled email for
 * problem reports or suggestions. Each public method first records an analytics page and then
 * launches an intent. The email path checks whether any app can handle a send intent. If one can,
 * it fills in the recipient, subject and a diagnostics body; otherwise it shows an alert on the UI
 * thread.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using EltaTo.Analytics;
using EltaTo.Helpers;
using EltaTo.Managers;
using Plugin.DeviceInfo;
using Java.Lang;

namespace EltaTo.Droid.Models
{
    public class FeedbackManager
    {
        public static void RateReview(Activity context)
        {
            AnalyticsManager.TrackAppPage(AnalyticPage.Rate);

            var packageId = Application.Context.PackageName;
            try
            {
                // The market scheme opens the Play Store app. When nothing handles it,
                // StartActivity throws ActivityNotFoundException and the web page below is tried
                // instead.
                var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageId));
                // The intent is started through the application context rather than an activity,
                // and Android requires NewTask for that.
                intent.AddFlags(ActivityFlags.NewTask);
                Application.Context.StartActivity(intent);
            }
            // Could not launch market, do old style Browser request
            catch (ActivityNotFoundException)
            {
                var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + packageId));
                intent.AddFlags(ActivityFlags.NewTask);
                Application.Context.StartActivity(intent);
            }
        }

        public static void ReportProblem(Activity context)
        {
            AnalyticsManager.TrackAppPage(AnalyticPage.ReportProblem);
            PresentMailController("Report a Problem", context);
        }

        public static void MakeSuggestion(Activity context)
        {
            AnalyticsManager.TrackAppPage (AnalyticPage.MakeSuggestion);
            PresentMailController("Make a Suggestion", context);
        }

        static void PresentMailController(string title, Activity context)
        {
            var emailDest = EltaTo.Managers.ConfigurationManager.Current.Config.Contact.Email;

            Intent intent = new Intent (Intent.ActionSend);
            intent.SetType("text/html");

            PackageManager pm = context.PackageManager;
            // ResolveActivity gives null when no installed app accepts a send intent of this type,
            // which selects the alert branch.
            bool hasMailApp = (intent.ResolveActivity(pm) != null);

            if (hasMailApp)
            {
                var appNameId = context.ApplicationInfo.LabelRes;
                var appName = context.GetString (appNameId);

                var deviceInfo = CrossDeviceInfo.Current;

                var platform = Settings.Current.VersionSetting.Value;

                // For example "Report a Problem - <app name> <version setting>".
                var emailSubject = title + " - " + appName + " " + platform;

                string[] receivers = { emailDest };
                Android.Text.ISpanned mailBody;
                // API 24 added the FromHtml overload with flags; ModeLegacy keeps the parsing that
                // the one-argument call uses on earlier versions.
                if ((int)Build.VERSION.SdkInt >= 24) {
                    mailBody = Html.FromHtml("<br /><br /><hr /><div>Diagnostics: " + DeviceHelper.DeviceDiagnostics + " - " + Build.Brand + " " + Build.Model + " " + Build.Device + " " + Build.VERSION.Codename + " " + Settings.Current.UserGuid + "</div>", FromHtmlOptions.ModeLegacy);
                } else {
                    mailBody = Html.FromHtml("<br /><br /><hr /><div>Diagnostics: " + DeviceHelper.DeviceDiagnostics + " - " + Build.Brand + " " + Build.Model + " " + Build.Device + " " + Build.VERSION.Codename + " " + Settings.Current.UserGuid + "</div>");
                }


                intent.PutExtra(Intent.ExtraEmail, receivers);
				intent.PutExtra(Intent.ExtraSubject, emailSubject);
                intent.PutExtra(Intent.ExtraText, mailBody);

                context.StartActivity(intent);
            }
            else
            {                
				using (var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(context)) 
                {
					alert.SetTitle(context.GetString(Resource.String.cannotSendEmailAlertViewTitle));
					alert.SetMessage(context.GetString(Resource.String.cannotSendEmailAlertViewMessage));
					// The OK button only dismisses the dialog.
					alert.SetNeutralButton(context.GetString(Resource.String.ok), (senderAlert, args) => {
					});

                    // Show is posted to the UI thread and skipped for a finishing activity. Any
                    // Java exception it throws is swallowed so that a failed alert does not crash
                    // the app.
                    context.RunOnUiThread(() => {
						if (!context.IsFinishing)
						{
    						try
    						{
    							alert.Show();
    						}
    						catch (Java.Lang.Exception)
    						{
    						}
						}
                    });
                }
            }
        }
    }
}
