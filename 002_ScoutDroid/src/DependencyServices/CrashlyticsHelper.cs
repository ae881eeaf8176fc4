/*
 * Sends a .NET exception to Firebase Crashlytics, wrapped as a Java Throwable so the Android SDK
 * can record it.
 */
using System;
using Firebase.Crashlytics;
using Scout.Core.Firebase;

namespace Scout.Droid.DependencyServices
{
    public class CrashlyticsHelper : ICrashlyticsHelper
    {
        public void TrackException(Exception exception)
        {
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(exception));
        }
    }
}
