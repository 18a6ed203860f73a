/*
 * Shows a screen that accepts a PIN of exactly four ASCII digits. OnCreate reads the mode and
 * cancel extras, picks the prompt, and hooks the keyboard's Done action and the unlock button to
 * Submit. Submit checks the text and, on success, calls Close, which builds the result and
 * finishes.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace EltaTo.Droid
{
    /// <summary>
    /// Sets a new PIN (IsEditMode) or verifies one against VerificationPin. The result carries
    /// IsEditMode and, when set, PinValue; CanCancel allows leaving without a PIN.
    /// </summary>
    [Activity(Label = "PIN", Theme = "@style/MyTheme.Settings")]
    public class LockActivity : GalmerexActivity
    {
        private const int PIN_LENGTH = 4;

        private EditText _pinText;
        private TextView _message;
        private bool _isEditMode;
        private bool _canCancel;

        public override string ScreenName => "Lock";

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.lockview);

            _isEditMode = Intent.GetBooleanExtra("IsEditMode", false);
            _canCancel = Intent.GetBooleanExtra("CanCancel", false);

            _message = FindViewById<TextView>(Resource.Id.lockMessage);
            _message.Text = GetString(_isEditMode ? Resource.String.pinNew : Resource.String.pinEnter);

            _pinText = FindViewById<EditText>(Resource.Id.pinText);
            _pinText.ImeOptions = ImeAction.Done;
            // Marks the Done action as handled, so the keyboard's default handling does not also
            // run.
            _pinText.EditorAction += (sender, e) => { Submit(); e.Handled = true; };

            FindViewById<Button>(Resource.Id.btnUnlock).Click += (sender, e) => Submit();

            var cancel = FindViewById<Button>(Resource.Id.btnCancel);
            cancel.Visibility = _canCancel ? ViewStates.Visible : ViewStates.Gone;
            cancel.Click += (sender, e) => OnBackPressed();
        }

        private void Submit()
        {
            var pin = _pinText.Text?.Trim() ?? "";
            // Spaces around the PIN are trimmed first, so " 1234 " is accepted. "123" or "12a4"
            // shows the invalid message and keeps the typed text.
            if (pin.Length != PIN_LENGTH || !pin.All(char.IsAsciiDigit))
            {
                _message.Text = GetString(Resource.String.pinInvalid);
                return;
            }

            // Edit mode accepts any well-formed PIN. In verify mode a mismatch clears the box, and
            // with no VerificationPin extra no PIN can match.
            if (!_isEditMode && pin != Intent.GetStringExtra("VerificationPin"))
            {
                _pinText.Text = "";
                _message.Text = GetString(Resource.String.pinWrong);
                return;
            }

            IsUnlocked = true;
            HideKeyboard(_pinText);
            Close(Result.Ok, _isEditMode ? pin : null);
        }

        public override void OnBackPressed()
        {
            // Base is not called, so without CanCancel back never closes this screen.
            if (_canCancel)
            {
                Close(Result.Canceled, null);
            }
        }

        private void Close(Result result, string pin)
        {
            var data = new Intent();
            data.PutExtra("IsEditMode", _isEditMode);
            if (pin != null)
            {
                // Verify mode passes null, so its result never carries the entered PIN.
                data.PutExtra("PinValue", pin);
            }
            SetResult(result, data);
            Finish();
        }
    }
}
