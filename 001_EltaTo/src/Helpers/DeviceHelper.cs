/*
 * Builds a short diagnostic string of device model, platform and app version, and returns an empty
 * string if any of these lookups throws.
 */
using System;
using Xamarin.Essentials;

namespace EltaTo.Helpers
{
    public class DeviceHelper
    {
        public static string DeviceDiagnostics
        {
            get
            {
	            try
	            {
		            return $"{DeviceInfo.Model} - {DeviceInfo.Platform} - {AppInfo.VersionString}";
	            }
	            catch (Exception)
	            {
		            return string.Empty;
	            }
            }
        }
    }
}
