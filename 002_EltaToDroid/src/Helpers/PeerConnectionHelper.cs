using Java.Lang;
using Android.Runtime;

namespace EltaTo.Droid.Helpers
{
    using System;

    /// <summary>
    /// Helper class to prevent failures when calling with objects
    /// that reference the system activity, preventing potential
    /// crashes out in the field because of exceptions.
    /// </summary>
    public static class PeerConnectionHelper
    {
        #region Public methods

        /// <summary>
        /// Determines whether [has peer connection] [the specified j object].
        /// </summary>
        /// <param name="jObj">The j object.</param>
        /// <returns>
        ///   <c>true</c> if [has peer connection] [the specified j object]; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasPeerConnection(Java.Lang.Object jObj)
        {
            // A zero Handle means the managed wrapper has lost its Java peer, so calls through it
            // would fail. Null is treated the same way.
            return jObj != null && jObj.Handle != IntPtr.Zero;
        }

        /// <summary>
        /// Determines whether [has peer connection] [the specified j object].
        /// </summary>
        /// <param name="jObj">The j object.</param>
        /// <returns>
        ///   <c>true</c> if [has peer connection] [the specified j object]; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasPeerConnection(IJavaObject jObj)
        {
            // Same check for interface-typed Java objects, which are not Java.Lang.Object at
            // compile time.
            return jObj != null && jObj.Handle != IntPtr.Zero;
        }

        #endregion Public methods
    }
}
