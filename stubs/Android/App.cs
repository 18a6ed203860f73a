// Stand-in for Android.App, Android.Content and Android.OS: contexts, activities and their
// lifecycle as the stand-in device runs them, intents, bundles, handlers and services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Java.Lang;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : System.Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : System.Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : System.Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : System.Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Application : ContextWrapper
    {
        public Application() { }
        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public static new Context Context => Phone.Application;

        public virtual void OnCreate() { }
    }

    public class Service : ContextWrapper { }

    public enum TrimMemory { Complete = 80, Moderate = 60, Background = 40, UiHidden = 20, RunningCritical = 15, RunningLow = 10, RunningModerate = 5 }

    public class Activity : ContextWrapper
    {
        internal Activity Caller;
        internal int RequestCode = -1;
        Result _result = Result.Canceled;
        Intent _resultData;
        Window _window;
        internal IMenu Menu;
        public IMenu OptionsMenu => Menu;

        public Intent Intent { get; set; } = new Intent();
        public bool IsFinishing { get; private set; }
        public bool IsResumed { get; private set; }
        public Window Window => _window ??= new Window(this);
        public View ContentView { get; private set; }
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public MenuInflater MenuInflater => new MenuInflater();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
        public virtual void OnTrimMemory(TrimMemory level) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public void SetContentView(int layoutResId)
        {
            ContentView = LayoutInflater.Inflate(layoutResId, null, false);
        }

        public T FindViewById<T>(int id) where T : View => ContentView?.FindViewById<T>(id);

        public void RunOnUiThread(Action action) => Phone.Run(action);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            _result = resultCode;
            _resultData = data;
        }

        public void StartActivityForResult(Intent intent, int requestCode) => Start(this, intent, this, requestCode);

        public void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            var wasTop = Phone.Current == this;
            // Only OnPause and OnDestroy run here. Android also calls OnStop between them.
            if (IsResumed) { IsResumed = false; OnPause(); }
            Phone.Activities.Remove(this);
            OnDestroy();
            // The result reaches the caller at once, inside Finish and after this activity's
            // OnDestroy. Android delivers it later, just before the caller resumes, and destroys
            // the finished activity afterwards.
            if (Caller != null && RequestCode >= 0 && !Caller.IsFinishing)
                Caller.OnActivityResult(RequestCode, _result, _resultData);
            if (wasTop) Phone.Current?.Resume();
        }

        /// <summary>
        /// Does nothing here. Android uses it to set the transition animations.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }

        /// <summary>
        /// Every permission is granted without asking. On Android the user is shown a prompt and
        /// may deny it.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
            => Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));

        /// <summary>
        /// Always false here. Android returns true after the user has denied the permission once.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;

        // ---- run by the stand-in device ----

        /// <summary>Starts asked for while an activity runs its OnCreate; null when none does.</summary>
        static List<Action> _startsAfterResume;

        /// <summary>
        /// Starts an activity of the app, or records an intent for another app. As on the phone, a
        /// start asked for during an activity's OnCreate happens once that activity has resumed.
        /// </summary>
        internal static Activity Start(Context from, Intent intent, Activity caller = null, int requestCode = -1)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                Phone.SentIntents.Add(intent);
                Phone.Say("[intent] " + intent);
                return null;
            }
            if (_startsAfterResume != null)
            {
                _startsAfterResume.Add(() => Start(from, intent, caller, requestCode));
                return null;
            }

            if ((intent.Flags & ActivityFlags.ClearTask) != 0)
                foreach (var old in Phone.Activities.ToList()) old.Close();
            else if ((intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                var index = Phone.Activities.FindIndex(a => a.GetType() == type);
                if (index >= 0) foreach (var old in Phone.Activities.Skip(index).ToList()) old.Close();
            }

            var previous = Phone.Current;
            if (previous != null && previous.IsResumed) { previous.IsResumed = false; previous.OnPause(); }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activity.Caller = caller;
            activity.RequestCode = requestCode;
            Phone.Activities.Add(activity);
            var startsAfterResume = _startsAfterResume = new List<Action>();
            // savedInstanceState is always null here, because activities are never recreated from
            // saved state.
            try { activity.OnCreate(null); }
            finally { _startsAfterResume = null; }
            if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true && !previous.IsFinishing)
                previous.Close();
            if (!activity.IsFinishing && Phone.Current == activity) activity.Resume();
            startsAfterResume.ForEach(start => start());
            return activity;
        }

        /// <summary>Closes without handing a result on, as a cleared task does.</summary>
        void Close()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            if (IsResumed) { IsResumed = false; OnPause(); }
            Phone.Activities.Remove(this);
            OnDestroy();
        }

        internal void Resume()
        {
            if (IsResumed || IsFinishing) return;
            IsResumed = true;
            OnResume();
            if (Menu == null && Phone.Current == this)
            {
                Menu = new Menu();
                OnCreateOptionsMenu(Menu);
            }
        }

        /// <summary>The back key, as the device sends it.</summary>
        public void PressBack()
        {
            if (!OnKeyDown(Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back)))
                OnBackPressed();
        }

        /// <summary>Picks a menu item (or "home", the toolbar's up button), as a tap does.</summary>
        public bool SelectMenuItem(int itemId)
        {
            if (Menu != null) OnPrepareOptionsMenu(Menu);
            var item = Menu?.FindItem(itemId) ?? new MenuItem(itemId, "");
            return OnOptionsItemSelected(item);
        }

        public void SendTrimMemory(TrimMemory level) => OnTrimMemory(level);
    }

    public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864 }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }
        public Context Context { get; private set; }

        /// <summary>
        /// requestCode and flags are ignored, so every call gives a new pending intent. On Android
        /// a matching one is reused, and UpdateCurrent replaces its extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
            => new PendingIntent { Intent = intent, Context = context };

        /// <summary>What the device does when the notification is opened.</summary>
        public void Send() => Phone.Run(() => Context.StartActivity(Intent));
    }

    public class Notification : Java.Lang.Object
    {
        public int Id { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public string Summary { get; internal set; }
        public int Visibility { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public override string ToString() => $"{Title}: {Text}" + (Summary == null ? "" : $" ({Summary})");
    }

    public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4, All = -1 }

    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    public class NotificationManager : Java.Lang.Object
    {
        public void Notify(int id, Notification notification)
        {
            notification.Id = id;
            Phone.Notifications.RemoveAll(n => n.Id == id);
            Phone.Notifications.Add(notification);
            Phone.Say("[notification] " + notification);
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 268435456, ClearTop = 67108864, ClearTask = 32768, NoHistory = 1073741824 }

    public class ActivityNotFoundException : Java.Lang.Exception { }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName) { PackageName = packageName; }
        public string PackageName { get; }
    }

    public class ContentResolver : Java.Lang.Object { }

    public abstract class Context : Java.Lang.Object
    {
        protected Context() { }
        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public const string InputMethodService = "input_method";
        public const string PrintService = "print";
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        public virtual Context ApplicationContext => Phone.Application ?? this;
        public string PackageName => Phone.PackageName;
        public Resources Resources => new Resources();
        public AssetManager Assets => new AssetManager();
        public PackageManager PackageManager => new PackageManager();
        public ApplicationInfo ApplicationInfo => new ApplicationInfo { LabelRes = Phone.IdOf("String", "app_name") };
        public ContentResolver ContentResolver => new ContentResolver();

        /// <summary>The app's cache folder, which is the temp folder, as on Xamarin.Android.</summary>
        public Java.IO.File CacheDir => new Java.IO.File(System.IO.Path.GetTempPath());

        public string GetString(int resId) => Phone.GetString(resId);

        public void StartActivity(Intent intent) => Phone.Run(() => App.Activity.Start(this, intent));

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case InputMethodService: return new Views.InputMethods.InputMethodManager();
                case PrintService: return new Print.PrintManager();
                case LocationService: return Locations.LocationManager.Instance;
                case NotificationService: return new App.NotificationManager();
                // Any service not listed here gives null, though Android provides many more.
                default: return null;
            }
        }

        /// <summary>
        /// Always Granted here. Android returns Denied for a permission the user has not granted.
        /// </summary>
        public Permission CheckSelfPermission(string permission) => Permission.Granted;
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraCc = "android.intent.extra.CC";

        readonly Bundle _extras = new Bundle();

        public Intent() { }
        public Intent(Context context, Type type) { ComponentType = type; }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }

        public Type ComponentType { get; }
        public string Action { get; private set; }
        public Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public string Package { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public ComponentName Component => Package == null ? null : new ComponentName(Package);

        public Bundle Extras => _extras.IsEmpty ? null : _extras;

        public Intent PutExtra(string name, string value) { _extras.Put(name, value); return this; }
        public Intent PutExtra(string name, bool value) { _extras.Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { _extras.Put(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { _extras.Put(name, value); return this; }
        public Intent PutExtra(string name, ICharSequence value) { _extras.Put(name, value); return this; }
        public Intent PutExtras(Bundle extras) { _extras.PutAll(extras); return this; }

        public string GetStringExtra(string name) => _extras.GetString(name);
        public bool GetBooleanExtra(string name, bool defaultValue) => _extras.GetBoolean(name, defaultValue);
        public object GetExtra(string name) => _extras.Get(name);

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetPackage(string package) { Package = package; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Net.Uri data) { Data = data; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }

        /// <summary>Other apps are there to take any intent on the stand-in device.</summary>
        public ComponentName ResolveActivity(PackageManager pm) => new ComponentName(Package ?? "other.app");

        public override string ToString()
            => string.Join(" ", new[] { Action, Data?.ToString(), Type, Package }.Where(s => s != null)) + _extras;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, KeyboardHidden = 32, ScreenSize = 1024 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageManager : Java.Lang.Object { }

    public class ApplicationInfo : Java.Lang.Object
    {
        public int LabelRes { get; set; }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
    }

    public class Resources : Java.Lang.Object
    {
        public int GetIdentifier(string name, string defType, string defPackage)
            => string.IsNullOrEmpty(name) ? 0 : Phone.IdOf(char.ToUpperInvariant(defType[0]) + defType.Substring(1), name);
    }

    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(System.IO.Path.Combine(Phone.AppFolder, "Assets", fileName));
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal bool IsEmpty => _values.Count == 0;
        internal void Put(string key, object value) => _values[key] = value;
        internal void PutAll(Bundle other) { foreach (var kv in other._values) _values[kv.Key] = kv.Value; }
        internal object Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

        public void PutBoolean(string key, bool value) => Put(key, value);
        public void PutString(string key, string value) => Put(key, value);
        public string GetString(string key) => Get(key) as string;
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key) is bool b ? b : defaultValue;

        public override string ToString()
            => IsEmpty ? "" : " {" + string.Join(", ", _values.Select(kv => kv.Key + "=" + (kv.Value is string[] a ? string.Join(",", a) : kv.Value))) + "}";
    }

    public enum BuildVersionCodes { M = 23, N = 24, Tiramisu = 33 }

    public static class Build
    {
        public const string Brand = "standin";
        public const string Model = "Stand-in";
        public const string Device = "standin";

        public static class VERSION
        {
            /// <summary>
            /// Always reports API 33, whatever machine runs the program.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public const string Codename = "REL";
        }
    }

    public class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public object Obj { get; set; }
    }

    /// <summary>Delivers messages to HandleMessage after their delay, on the UI.</summary>
    public class Handler : Java.Lang.Object
    {
        readonly List<(int What, CancellationTokenSource Cancel)> _queued = new List<(int, CancellationTokenSource)>();

        public virtual void HandleMessage(Message msg) { }

        public Message ObtainMessage(int what, object obj) => new Message { What = what, Obj = obj };

        public bool SendMessageDelayed(Message msg, long delayMillis)
        {
            var cancel = new CancellationTokenSource();
            lock (_queued) _queued.Add((msg.What, cancel));
            Phone.Post(() => { lock (_queued) _queued.RemoveAll(q => q.Cancel == cancel); HandleMessage(msg); }, (int)delayMillis, cancel.Token);
            return true;
        }

        public void RemoveMessages(int what)
        {
            lock (_queued)
            {
                foreach (var q in _queued.Where(q => q.What == what)) q.Cancel.Cancel();
                _queued.RemoveAll(q => q.What == what);
            }
        }

        /// <summary>
        /// The token is ignored and every queued message is cancelled. On Android a non-null token
        /// removes only the messages and callbacks tied to it.
        /// </summary>
        public void RemoveCallbacksAndMessages(Java.Lang.Object token)
        {
            lock (_queued)
            {
                foreach (var q in _queued) q.Cancel.Cancel();
                _queued.Clear();
            }
        }
    }

    public class CancellationSignal : Java.Lang.Object { }

    public class ParcelFileDescriptor : Java.Lang.Object { }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>The device's id; the same on every run.</summary>
            public static string DeviceId { get; set; } = "standin-android-id";

            public static string GetString(Content.ContentResolver resolver, string name) => name == AndroidId ? DeviceId : null;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    public static class Log
    {
        public static int Debug(string tag, string message) { Phone.Say($"[log] {tag}: {message}"); return 0; }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;
        Uri(string text) { _text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public static Uri FromParts(string scheme, string ssp, string fragment) => new Uri(scheme + ":" + ssp + (string.IsNullOrEmpty(fragment) ? "" : "#" + fragment));
        public override string ToString() => _text;
    }

    /// <summary>Parses mailto: links.</summary>
    public class MailTo : Java.Lang.Object
    {
        public string To { get; private set; }
        public string Cc { get; private set; }
        public string Subject { get; private set; }
        public string Body { get; private set; }

        public static bool IsMailTo(string url) => url != null && url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

        public static MailTo Parse(string url)
        {
            var rest = url.Substring("mailto:".Length);
            var query = rest.IndexOf('?');
            var mail = new MailTo { To = System.Net.WebUtility.UrlDecode(query < 0 ? rest : rest.Substring(0, query)) };
            if (query >= 0)
                foreach (var pair in rest.Substring(query + 1).Split('&'))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    var value = kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1]) : "";
                    switch (kv[0].ToLowerInvariant())
                    {
                        case "cc": mail.Cc = value; break;
                        case "subject": mail.Subject = value; break;
                        case "body": mail.Body = value; break;
                    }
                }
            return mail;
        }
    }
}
