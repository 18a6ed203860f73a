using System;

using EltaTo.Analytics;

namespace EltaTo.Interfaces
{
    /// <summary>
    /// Analytics service interface
    /// </summary>
    public interface IAnalyticsService
    {
        /// <summary>
        /// Track an application event
        /// </summary>
        /// <param name="anEvent">An event.</param>
        void TrackAppEvent(AnalyticEvent anEvent);

        /// <summary>
        /// Track an application page
        /// </summary>
        /// <param name="pageName">Page name to track.</param>
        void TrackAppPage(string pageName);

        /// <summary>
        /// Track an application exception
        /// </summary>
        /// <param name="ExceptionMessageToTrack">Exception message to track.</param>
        /// <param name="isFatalException">If set to true means fatal exception.</param>
        void TrackAppException(String ExceptionMessageToTrack, bool isFatalException);

        /// <summary>
        ///  Track an application exception
        /// </summary>
        /// <param name="ExceptionToTrack">Exception object to track.</param>
        /// <param name="isFatalException">If set to true means fatal exception.</param>
        void TrackAppException(Exception ExceptionToTrack, bool isFatalException);
    }
}
