// Stand-in for the Android device itself: it runs the app's activities one above the other, keeps
// the open dialog, and records what the app sends outside itself (other apps' intents, toasts,
// notifications, print jobs, analytics hits, topic subscriptions). Work the platform would do
// later (handler messages, page loads, filters, location fixes) is posted to one UI lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using AndroidX.AppCompat.App;

namespace Android
{
    public static class Phone
    {
        public static readonly object UiLock = new object();
        static int _pending;

        public static Application Application { get; private set; }
        public static Assembly AppAssembly { get; private set; }
        public static string AppFolder => AppContext.BaseDirectory;

        public static List<Activity> Activities { get; } = new List<Activity>();
        public static Activity Current => Activities.LastOrDefault();
        public static AlertDialog Dialog { get; set; }

        public static List<Intent> SentIntents { get; } = new List<Intent>();
        public static List<string> Toasts { get; } = new List<string>();
        public static List<Notification> Notifications { get; } = new List<Notification>();
        public static List<string> PrintJobs { get; } = new List<string>();
        public static List<IDictionary<string, string>> AnalyticsHits { get; } = new List<IDictionary<string, string>>();
        public static HashSet<string> Topics { get; } = new HashSet<string>();

        /// <summary>Where the device is, for the location providers.</summary>
        public static (double Latitude, double Longitude) Location { get; set; } = (40.7484, -73.9857);

        /// <summary>Lines the device shows or records; the launcher prints them.</summary>
        public static event Action<string> Output;
        internal static void Say(string line) => Output?.Invoke(line);

        /// <summary>Starts the app: its Application, then the MainLauncher activity.</summary>
        public static Activity Start(Application application)
        {
            Application = application;
            AppAssembly = application.GetType().Assembly;
            Run(() =>
            {
                application.OnCreate();
                var launcher = AppAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                application.StartActivity(new Intent(application, launcher));
            });
            return Current;
        }

        /// <summary>Runs UI work on the caller's thread holding the UI lock, with awaits coming back to it.</summary>
        public static void Run(Action action)
        {
            lock (UiLock)
            {
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(UiContext.Instance);
                try { action(); }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
            }
        }

        /// <summary>Runs the action on the UI after the delay.</summary>
        public static void Post(Action action, int delayMilliseconds = 0, CancellationToken token = default)
        {
            Interlocked.Increment(ref _pending);
            Task.Run(async () =>
            {
                try
                {
                    if (delayMilliseconds > 0) await Task.Delay(delayMilliseconds, token);
                    if (!token.IsCancellationRequested) Run(action);
                }
                catch (TaskCanceledException) { }
                catch (Exception e) { Say("[error] " + e); }
                finally { Interlocked.Decrement(ref _pending); }
            });
        }

        public static bool IsIdle => Volatile.Read(ref _pending) == 0;

        /// <summary>Waits until the condition holds, or the time is up; says whether it held.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < end)
            {
                bool holds = false;
                lock (UiLock) holds = condition();
                if (holds) return true;
                Thread.Sleep(20);
            }
            lock (UiLock) return condition();
        }

        /// <summary>Waits until no posted work is left and none comes for a short while.</summary>
        public static void Settle(int timeoutMilliseconds = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            var quiet = 0;
            while (quiet < 5 && DateTime.UtcNow < end)
            {
                quiet = IsIdle ? quiet + 1 : 0;
                Thread.Sleep(60);
            }
        }

        // ---- the app's resources ----

        static Type ResourceClass
        {
            get
            {
                var name = AppAssembly?.GetCustomAttribute<ResourceDesignerAttribute>()?.FullName;
                return name == null ? null : AppAssembly.GetType(name);
            }
        }

        static Type ResourceKind(string kind) => ResourceClass?.GetNestedType(kind);

        /// <summary>The id of a resource named in the app's Resource class (kind: Id, Layout, String, ...), or 0.</summary>
        public static int IdOf(string kind, string name)
        {
            var field = ResourceKind(kind)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field == null ? 0 : (int)field.GetRawConstantValue();
        }

        /// <summary>The name of a resource id of the kind, or null.</summary>
        public static string NameOf(string kind, int id)
        {
            if (kind == "Id" && id == Android.Resource.Id.Home) return "home";
            return ResourceKind(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id)?.Name;
        }

        static Dictionary<string, string> _strings;

        public static string GetString(int id)
        {
            if (_strings == null)
            {
                var file = Path.Combine(AppFolder, "Resources", "values", "strings.xml");
                _strings = XDocument.Load(file).Root.Elements("string")
                    .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            }
            var name = NameOf("String", id);
            return name != null && _strings.TryGetValue(name, out var text) ? text : null;
        }

        public static XElement LoadXml(string folder, string kind, int id)
        {
            var name = NameOf(kind, id) ?? throw new InvalidOperationException($"No {kind} resource with id {id}");
            return XDocument.Load(Path.Combine(AppFolder, "Resources", folder, name + ".xml")).Root;
        }

        static string _packageName;

        /// <summary>The package named in the app's manifest, read once.</summary>
        public static string PackageName => _packageName ??= ReadPackageName();

        static string ReadPackageName()
        {
            var manifest = Path.Combine(AppFolder, "AndroidManifest.xml");
            return File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute("package") : "app";
        }

        /// <summary>The app's types that the view and layout names can mean.</summary>
        internal static IEnumerable<Type> AppTypes => AppAssembly?.GetTypes() ?? Enumerable.Empty<Type>();

        sealed class UiContext : SynchronizationContext
        {
            public static readonly UiContext Instance = new UiContext();
            public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
        }
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}
