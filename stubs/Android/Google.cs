// Stand-in for Google Play services (maps, analytics, ads, tasks) and Firebase Cloud Messaging:
// a map that keeps its markers and raises its tap events, analytics hits, ad registrations and
// topic subscriptions recorded, and a messaging client whose token and messages the device hands
// to the app's messaging services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Gms.Tasks;
using Android;

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        /// <summary>
        /// Both values are kept as given, unlike the Maps library, which clamps latitude to -90..90
        /// and wraps longitude into -180..180.
        /// </summary>
        public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
        /// <summary>
        /// This prints four decimals as "lat,lng", unlike the Maps library, whose text is "lat/lng:
        /// (lat,lng)".
        /// </summary>
        public override string ToString() => $"{Latitude:0.####},{Longitude:0.####}";
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(string name) { Name = name; }
        internal string Name { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public const float HueAzure = 210f;
        public static BitmapDescriptor DefaultMarker() => new BitmapDescriptor("default");
        public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor("hue" + hue);
        public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor("resource" + resourceId);
    }

    public class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title;
        internal BitmapDescriptor Icon;
        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public class Marker : Java.Lang.Object
    {
        internal Marker(MarkerOptions options) { Position = options.Position; Title = options.Title; Icon = options.Icon?.Name ?? "default"; }
        public LatLng Position { get; }
        public string Title { get; }
        public Java.Lang.Object Tag { get; set; }
        public string Icon { get; private set; }
        public bool IsInfoWindowShown { get; private set; }
        public void SetIcon(BitmapDescriptor icon) => Icon = icon.Name;
        public void ShowInfoWindow() => IsInfoWindowShown = true;
        public override string ToString() => $"{Title} @{Position} [{Icon}]";
    }

    public class MapStyleOptions : Java.Lang.Object
    {
        /// <summary>
        /// The context and resource id are ignored and an empty style comes back, where the Maps
        /// library reads the style JSON from the raw resource.
        /// </summary>
        public static MapStyleOptions LoadRawResourceStyle(Context context, int resourceId) => new MapStyleOptions();
    }
}

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class CameraUpdate : Java.Lang.Object
    {
        internal LatLng Target;
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate { Target = latLng };
        /// <summary>
        /// The zoom argument is dropped, so only the target is kept; in the Maps library this
        /// update also sets the camera zoom.
        /// </summary>
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Target = latLng };
    }

    public class UiSettings : Java.Lang.Object
    {
        public bool MapToolbarEnabled { get; set; }
    }

    public class GoogleMap : Java.Lang.Object
    {
        public bool MyLocationEnabled { get; set; }
        public UiSettings UiSettings { get; } = new UiSettings();
        public List<Marker> Markers { get; } = new List<Marker>();
        public LatLng CameraTarget { get; private set; }

        public class MapClickEventArgs : EventArgs
        {
            public MapClickEventArgs(LatLng point) { Point = point; }
            public LatLng Point { get; }
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public MarkerClickEventArgs(bool handled, Marker marker) { Handled = handled; Marker = marker; }
            public bool Handled { get; set; }
            public Marker Marker { get; }
        }

        public class InfoWindowCloseEventArgs : EventArgs
        {
            public InfoWindowCloseEventArgs(Marker marker) { Marker = marker; }
            public Marker Marker { get; }
        }

        public event EventHandler<MapClickEventArgs> MapClick;
        public event EventHandler<MarkerClickEventArgs> MarkerClick;
        public event EventHandler<InfoWindowCloseEventArgs> InfoWindowClose;

        /// <summary>
        /// This always returns true, where the Maps library returns false when the style cannot be
        /// parsed.
        /// </summary>
        public bool SetMapStyle(MapStyleOptions style) => true;
        public void Clear() => Markers.Clear();
        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(options);
            Markers.Add(marker);
            return marker;
        }
        /// <summary>
        /// The target is set at once, with no animation, so CameraTarget holds the new point as
        /// soon as the call returns.
        /// </summary>
        public void AnimateCamera(CameraUpdate update) => CameraTarget = update.Target;

        /// <summary>A tap on the map at that point.</summary>
        public void Tap(double latitude, double longitude) => MapClick?.Invoke(this, new MapClickEventArgs(new LatLng(latitude, longitude)));

        /// <summary>A tap on a marker.</summary>
        public void TapMarker(Marker marker) => MarkerClick?.Invoke(this, new MarkerClickEventArgs(false, marker));
    }

    [Android.Runtime.Register("com.google.android.gms.maps.SupportMapFragment")]
    public class SupportMapFragment : AndroidX.Fragment.App.Fragment
    {
        public GoogleMap Map { get; } = new GoogleMap();
        public void GetMapAsync(IOnMapReadyCallback callback) => Phone.Post(() => callback.OnMapReady(Map));
    }
}

namespace Android.Gms.Ads
{
    public static class MobileAds
    {
        /// <summary>
        /// This only prints a line; the ads SDK would register the web view with itself.
        /// </summary>
        public static void RegisterWebView(Android.Webkit.WebView webview) => Phone.Say("[ads] web view registered");
    }
}

namespace Android.Gms.Analytics.HitBuilders
{
    public class HitBuilder : Java.Lang.Object
    {
        protected readonly Dictionary<string, string> Hit = new Dictionary<string, string>();
        public void SetCustomDimension(int index, string dimension) => Hit["&cd" + index] = dimension;
        public void SetCustomMetric(int index, float metric) => Hit["&cm" + index] = metric.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public IDictionary<string, string> Build() => new Dictionary<string, string>(Hit);
    }

    public class EventBuilder : HitBuilder
    {
        public EventBuilder() { Hit["&t"] = "event"; }
        public EventBuilder SetCategory(string category) { Hit["&ec"] = category; return this; }
        public EventBuilder SetAction(string action) { Hit["&ea"] = action; return this; }
        public EventBuilder SetLabel(string label) { Hit["&el"] = label; return this; }
        public EventBuilder SetValue(long value) { Hit["&ev"] = value.ToString(); return this; }
    }

    public class ScreenViewBuilder : HitBuilder
    {
        public ScreenViewBuilder() { Hit["&t"] = "screenview"; }
    }

    public class ExceptionBuilder : HitBuilder
    {
        public ExceptionBuilder() { Hit["&t"] = "exception"; }
        public ExceptionBuilder SetDescription(string description) { Hit["&exd"] = description; return this; }
        public ExceptionBuilder SetFatal(bool fatal) { Hit["&exf"] = fatal ? "1" : "0"; return this; }
    }
}

namespace Android.Gms.Analytics
{
    /// <summary>Records and prints each hit it is sent, with the values set on it, instead of sending it.</summary>
    public class Tracker : Java.Lang.Object
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        /// <summary>
        /// Both settings are ignored here, where the Analytics library would report uncaught
        /// exceptions or collect the advertising id.
        /// </summary>
        public void EnableExceptionReporting(bool enable) { }
        public void EnableAdvertisingIdCollection(bool enable) { }
        public void SetScreenName(string name) => _values["&cd"] = name;
        public void Set(string key, string value) => _values[key] = value;
        public void Send(IDictionary<string, string> hit)
        {
            var sent = new Dictionary<string, string>(_values);
            foreach (var kv in hit) sent[kv.Key] = kv.Value;
            Phone.AnalyticsHits.Add(sent);
            Phone.Say("[analytics] " + string.Join(" ", sent.Select(kv => $"{kv.Key.TrimStart('&')}={kv.Value?.Split('\n')[0].TrimEnd()}")));
        }
    }

    public class GoogleAnalytics : Java.Lang.Object
    {
        static readonly GoogleAnalytics _instance = new GoogleAnalytics();
        public static GoogleAnalytics GetInstance(Context context) => _instance;
        public bool AppOptOut { get; set; }
        public void SetLocalDispatchPeriod(int seconds) { }
        /// <summary>
        /// The tracking id is ignored, and each call gives a new tracker with its own empty values.
        /// </summary>
        public Tracker NewTracker(string trackingId) => new Tracker();
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnCompleteListener
    {
        void OnComplete(Task task);
    }

    public class Task : Java.Lang.Object
    {
        internal Task(Java.Lang.Object result) { Result = result; }
        /// <summary>
        /// This is always true, so a failed task can never be seen, unlike Play services, where it
        /// reflects the task's outcome.
        /// </summary>
        public bool IsSuccessful => true;
        public Java.Lang.Object Result { get; }
        public Task AddOnCompleteListener(IOnCompleteListener listener)
        {
            Phone.Post(() => listener.OnComplete(this));
            return this;
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public class Notification : Java.Lang.Object
        {
            public string Title { get; set; }
            public string Body { get; set; }
        }

        readonly Notification _notification;

        public RemoteMessage(string from, string title, string body, IDictionary<string, string> data)
        {
            From = from;
            // A message with neither title nor body is data-only: it has no notification.
            _notification = string.IsNullOrEmpty(title) && string.IsNullOrEmpty(body) ? null : new Notification { Title = title, Body = body };
            Data = data ?? new Dictionary<string, string>();
        }

        public string From { get; }
        public string To { get; set; }
        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => _notification;
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public class FirebaseMessaging : Java.Lang.Object
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>The token this device has from the messaging service.</summary>
        public string Token { get; set; } = "standin-fcm-token";

        public Task GetToken() => new Task(new Java.Lang.String(Token));

        public Task SubscribeToTopic(string topic)
        {
            Phone.Topics.Add(topic);
            Phone.Say("[topic] subscribed " + topic);
            return new Task(null);
        }

        public Task UnsubscribeFromTopic(string topic)
        {
            Phone.Topics.Remove(topic);
            Phone.Say("[topic] unsubscribed " + topic);
            return new Task(null);
        }

        static IEnumerable<FirebaseMessagingService> Services(string action)
            => Phone.AppTypes.Where(t => typeof(FirebaseMessagingService).IsAssignableFrom(t)
                                         && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)))
                .Select(t => (FirebaseMessagingService)Activator.CreateInstance(t, true));

        /// <summary>The service sends the device a message, as the app's messaging service gets it.</summary>
        public static void Deliver(RemoteMessage message)
            => Phone.Run(() => { foreach (var service in Services("com.google.firebase.MESSAGING_EVENT")) service.OnMessageReceived(message); });

        /// <summary>The service gives the device a new token.</summary>
        public static void RefreshToken(string token)
        {
            Instance.Token = token;
            Phone.Run(() => { foreach (var service in Services("com.google.firebase.MESSAGING_EVENT")) service.OnNewToken(token); });
        }
    }
}
