using System;
using System.Collections.Generic;
using System.Net;

namespace EltaTo.Interfaces
{
    /// <summary>
    /// Content manager.
    /// </summary>
    public interface IContentManager
    {
        /// <summary>
        /// Gets the cookie value.
        /// </summary>
        /// <returns>The cookie value.</returns>
        /// <param name="key">Key.</param>
        string GetCookieValue(string key);

        /// <summary>
        /// Gets the cookies.
        /// </summary>
        /// <returns>The cookies.</returns>
        List<Cookie> GetCookies();

        /// <summary>
        /// Clears the content.
        /// </summary>
        void ClearContent();

        /// <summary>
        /// Logout user.
        /// </summary>
        void Logout();

        /// <summary>
        /// Determines if the app_src cookie is set.
        /// </summary>
        /// <returns><c>true</c>, if app source cookie was set, <c>false</c> otherwise.</returns>
        bool IsAppSrcCookieSetForUrl();

        /// <summary>
        /// Determines if the cookie app_version is set.
        /// </summary>
        /// <returns><c>true</c>, if app_version was set, <c>false</c> otherwise.</returns>
        bool IsAppVersionCookieSetForUrl();

        /// <summary>
        /// Adds the cookie.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="value">Value.</param>
        /// <param name="expires">Expires.</param>
        /// <param name="isSecure">True for a secure source.</param>
        void AddCookie(string name, string value, DateTime expires, bool isSecure);

        /// <summary>
        /// Get the local path of the file.
        /// </summary>
        /// <param name="filename">Filename.</param>
        string GetLocalFilePath(string filename);
    }
}
