using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using AndroidX.AppCompat.App;
using EltaTo.Interfaces;
using EltaTo.Managers;

namespace EltaTo.Droid
{
    /// <summary>
    /// Base of the app's screens: tracks the screen, keeps it out of screenshots when the user
    /// asks, and asks for the PIN once a run when the app is protected.
    /// </summary>
    public abstract class GalmerexActivity : AppCompatActivity, IScreenView
    {
        public abstract string ScreenName { get; }

        /// <summary>
        /// Set once the PIN has been entered in this run of the app.
        /// </summary>
        public static bool IsUnlocked { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (Settings.Current.IsScreenSecured)
            {
                Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            AnalyticsManager.TrackAppPage(ScreenName);

            if (Settings.Current.IsPinProtected && !IsUnlocked && !(this is LockActivity))
            {
                var intent = new Intent(this, typeof(LockActivity));
                intent.PutExtra("IsEditMode", false);
                intent.PutExtra("CanCancel", false);
                intent.PutExtra("VerificationPin", Settings.Current.PinValue);
                StartActivity(intent);
            }
        }

        public void HideKeyboard(View view)
        {
            var inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
            inputMethodManager?.HideSoftInputFromWindow(view?.WindowToken, HideSoftInputFlags.None);
        }
    }
}
