using System;
namespace Scout.Core.Firebase
{
    /// <summary>
    /// Crashlytics helper.
    /// </summary>
    public interface ICrashlyticsHelper
    {
        /// <summary>
        /// Tracks the exception.
        /// </summary>
        /// <param name="exception">Exception.</param>
        void TrackException(Exception exception);
    }
}
