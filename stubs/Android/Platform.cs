// Stand-in for the rest of the Android platform the app calls: graphics, styled text, location,
// printing, and the AndroidX support classes (app-compat activity, action bar, dialogs,
// fragments, notification builder, web view features).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Android;

namespace Android.Graphics
{
    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2 }

    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public int Argb { get; }
        public static Color Transparent => new Color(0);
        public static Color PowderBlue => new Color(unchecked((int)0xFFB0E0E6));
        public static explicit operator int(Color color) => color.Argb;
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode { SrcIn = 5 }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// Empty here, so the color filter is dropped, unlike Android, which applies it to the
        /// drawable when it is drawn; SetTint below is also empty.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
        public void SetTint(int tint) { }
    }
}

namespace Android.Text
{
    public enum SpanTypes { ExclusiveExclusive = 33 }

    public enum FromHtmlOptions { ModeLegacy = 0 }

    public interface ISpanned : ICharSequence { }

    public class SpannableStringBuilder : Java.Lang.Object, ISpanned
    {
        readonly string _text;
        public SpannableStringBuilder(string text) { _text = text ?? ""; }
        public List<(object What, int Start, int End)> Spans { get; } = new List<(object, int, int)>();
        public void SetSpan(object what, int start, int end, SpanTypes flags) => Spans.Add((what, start, end));
        public int Length() => _text.Length;
        public override string ToString() => _text;
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source) => FromHtml(source, FromHtmlOptions.ModeLegacy);
        /// <summary>
        /// Only line and rule breaks become newlines, div tags are removed and entities are
        /// decoded. Any other tag stays in the text as written, and no style spans are made, unlike
        /// Android, which turns known tags into spans and drops the markup.
        /// </summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
            => new SpannableStringBuilder(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(source, "<br ?/?>|<hr ?/?>", "\n").Replace("<div>", "").Replace("</div>", "")));
    }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object
    {
        public StyleSpan(TypefaceStyle style) { Style = style; }
        public TypefaceStyle Style { get; }
    }
}

namespace Android.Text.Method
{
    public class LinkMovementMethod : Java.Lang.Object { }
}

namespace Android.Locations
{
    public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    /// <summary>Gives the device's location (Phone.Location) once asked.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        internal static LocationManager Instance { get; } = new LocationManager();
        readonly HashSet<ILocationListener> _listeners = new HashSet<ILocationListener>();

        public IList<string> AllProviders => new List<string> { GpsProvider, NetworkProvider };
        /// <summary>
        /// Every provider counts as enabled here, whatever the device settings say, while Android
        /// reports each provider's real state.
        /// </summary>
        public bool IsProviderEnabled(string provider) => true;

        /// <summary>
        /// The looper is ignored. The location arrives later through Phone.Post, and it is skipped
        /// if RemoveUpdates took the listener out first.
        /// </summary>
        public void RequestSingleUpdate(string provider, ILocationListener listener, Looper looper)
        {
            _listeners.Add(listener);
            Phone.Post(() =>
            {
                if (!_listeners.Remove(listener)) return;
                listener.OnLocationChanged(new Location(provider) { Latitude = Phone.Location.Latitude, Longitude = Phone.Location.Longitude });
            }, 10);
        }

        public void RemoveUpdates(ILocationListener listener) => _listeners.Remove(listener);
    }
}

namespace Android.OS
{
    public class Looper : Java.Lang.Object { }
}

namespace Android.Print
{
    public class PrintAttributes : Java.Lang.Object { }

    public class PageRange : Java.Lang.Object
    {
        public static readonly PageRange AllPages = new PageRange();
    }

    public class LayoutResultCallback : Java.Lang.Object { }

    public class WriteResultCallback : Java.Lang.Object { }

    public abstract class PrintDocumentAdapter : Java.Lang.Object
    {
        public virtual void OnStart() { }
        public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);
        public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback);
        public virtual void OnFinish() { }
    }

    /// <summary>A web page's own print adapter: it says which page it writes.</summary>
    class PageAdapter : PrintDocumentAdapter
    {
        readonly string _url;
        public PageAdapter(string url) { _url = url; }
        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras) { }
        public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback) => Phone.Say("[print] writing " + _url);
    }

    /// <summary>Runs a print job from OnStart to OnFinish and records it.</summary>
    public class PrintManager : Java.Lang.Object
    {
        /// <summary>
        /// Drives the adapter through start, layout, write and finish at once, without waiting on
        /// the callbacks, unlike Android, which opens the system print dialog and calls the adapter
        /// as the user chooses options.
        /// </summary>
        public void Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            documentAdapter.OnStart();
            documentAdapter.OnLayout(null, new PrintAttributes(), new CancellationSignal(), new LayoutResultCallback(), null);
            documentAdapter.OnWrite(new[] { PageRange.AllPages }, new ParcelFileDescriptor(), new CancellationSignal(), new WriteResultCallback());
            documentAdapter.OnFinish();
            Phone.PrintJobs.Add(printJobName);
            Phone.Say("[print] " + printJobName);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class ActionBar : Java.Lang.Object
    {
        public bool DisplayHomeAsUp { get; private set; }
        public void SetDisplayHomeAsUpEnabled(bool value) => DisplayHomeAsUp = value;
        public void SetDisplayShowTitleEnabled(bool value) { }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object { }

    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; } = new ActionBar();
        public AndroidX.Fragment.App.FragmentManager SupportFragmentManager { get; } = new AndroidX.Fragment.App.FragmentManager();
        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) { }
    }

    /// <summary>A dialog the device shows until one of its buttons is tapped.</summary>
    public class AlertDialog : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Message { get; private set; }
        public View View { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public Dictionary<string, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons { get; } = new Dictionary<string, (string, EventHandler<DialogClickEventArgs>)>();

        /// <summary>Taps "positive", "negative" or "neutral"; the dialog closes first.</summary>
        public bool Tap(string which)
        {
            if (!Buttons.TryGetValue(which, out var button)) return false;
            if (Phone.Dialog == this) Phone.Dialog = null;
            button.Handler?.Invoke(this, new DialogClickEventArgs(which == "positive" ? -1 : which == "negative" ? -2 : -3));
            return true;
        }

        public override string ToString()
            => $"[dialog] {Title} | {Message} | " + string.Join(" ", Buttons.Select(b => $"{b.Key}:{b.Value.Text}"));

        public class Builder : Java.Lang.Object
        {
            readonly Context _context;
            readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Context context) { _context = context; }

            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            public Builder SetTitle(int titleId) => SetTitle(_context.GetString(titleId));
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            public Builder SetMessage(int messageId) => SetMessage(_context.GetString(messageId));
            public Builder SetView(View view) { _dialog.View = view; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.Buttons["positive"] = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.Buttons["negative"] = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.Buttons["neutral"] = (text, handler); return this; }

            public AlertDialog Show()
            {
                Phone.Dialog = _dialog;
                Phone.Say(_dialog.ToString());
                return _dialog;
            }
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public void SetNavigationIcon(int resId) { }
    }

    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context) { }
    }

    public class ShareActionProvider : Java.Lang.Object
    {
        public class ShareTargetSelectedEventArgs : EventArgs
        {
            public Intent Intent { get; set; }
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        public View View { get; internal set; }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly Dictionary<int, Fragment> _fragments = new Dictionary<int, Fragment>();
        internal void Add(int id, Fragment fragment) => _fragments[id] = fragment;
        public IEnumerable<Fragment> Fragments => _fragments.Values;
        public Fragment FindFragmentById(int id) => _fragments.TryGetValue(id, out var fragment) ? fragment : null;
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Returns the resource id itself, not the color the resource holds, as Android would.
        /// </summary>
        public static int GetColor(Context context, int id) => id;
        public static Drawable GetDrawable(Context context, int id) => new Drawable();
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Style : Java.Lang.Object { }

        public class BigTextStyle : Style
        {
            internal string Text, Summary;
            public BigTextStyle BigText(string text) { Text = text; return this; }
            public BigTextStyle SetSummaryText(string summary) { Summary = summary; return this; }
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId) { }

            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }
            public Builder SetColor(int argb) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetVisibility(int visibility) { _notification.Visibility = visibility; return this; }
            /// <summary>
            /// Only the summary of a BigTextStyle is kept, and its big text and any other style are
            /// dropped. The auto-cancel, defaults, color and icon setters above also do nothing,
            /// and the channel id is ignored.
            /// </summary>
            public Builder SetStyle(Style style)
            {
                if (style is BigTextStyle big) _notification.Summary = big.Summary;
                return this;
            }
            public Notification Build() => _notification;
        }
    }
}

namespace AndroidX.CustomTabs
{
    public class CustomTabsIntent : Java.Lang.Object { }
}

namespace AndroidX.WebKit
{
    public static class WebViewFeature
    {
        public const string ForceDark = "FORCE_DARK";
        public const string ForceDarkStrategy = "FORCE_DARK_STRATEGY";
        /// <summary>
        /// Always false here, so code that checks first skips the dark-mode settings, while Android
        /// answers according to the installed WebView.
        /// </summary>
        public static bool IsFeatureSupported(string feature) => false;
    }

    public static class WebSettingsCompat
    {
        public const int ForceDarkOn = 2;
        public const int DarkStrategyPreferWebThemeOverUserAgentDarkening = 2;
        public static void SetForceDark(Android.Webkit.WebSettings settings, int value) { }
        public static void SetForceDarkStrategy(Android.Webkit.WebSettings settings, int value) { }
    }
}
