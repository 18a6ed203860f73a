/*
 * Launcher screen that immediately starts MainActivity, forwarding any non-empty "url" extra from
 * its own intent; being NoHistory, it leaves no back-stack entry.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.OS;

using EltaTo.Extensions;
using EltaTo.Managers;

namespace EltaTo.Droid
{
	[Activity(Name = "com.rensaren.app.SplashActivity", Theme="@style/MyTheme.Splash", MainLauncher=true, NoHistory=true)]
	public class SplashActivity : Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
            
			// create the intent for the mainactivity
			var intent = new Intent(this, typeof(MainActivity));
			if (Intent.Extras != null)
			{
				string url = Intent.Extras.GetString("url");
				if (!url.IsEmpty())
				{
					// Forwarded under a different key than the one it arrived with.
					intent.PutExtra("notificationurl", url);
				}
			}
			
			StartActivity(intent);
			// Marks the window secure so its content is kept out of screenshots.
			Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
		}

		protected override void OnResume()
		{
			base.OnResume();
			AnalyticsManager.TrackAppPage("Splash Screen");
		}
	}
}
