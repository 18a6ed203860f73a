// Plain stand-ins for Android libraries the app names in its using directives but does not call
// in the build: app links (Rivets), a crash reporter (Microsoft.AppCenter.Crashes), the current
// activity plugin, and the device info plugin that Models/FeedbackManager reads.
namespace Rivets
{
    public static class AppLinks { }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes { }
}

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static Android.App.Activity Activity => Android.Phone.Current;
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static object Current { get; } = new object();
    }
}
