/*
 * Opens the system location settings screen from the current activity; nothing happens when no
 * activity is current.
 */
using Android.Content;
using Plugin.CurrentActivity;
using Scout.Core.Settings;

namespace Scout.Droid.DependencyServices
{
    public class SettingsHelper : ISettingsHelper
    {
        public void OpenLocationSettings()
        {
            CrossCurrentActivity.Current.Activity?.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
        }
    }
}
