/*
 * Stores user settings in Xamarin.Essentials Preferences, each under a fixed key. Reading a
 * setting that was never saved gives its default: an empty operator name, a photo resolution of 2
 * and a photo quality of 80.
 */
using Xamarin.Essentials;

namespace Scout.Core.Prefs
{
    public static class PreferencesManager
    {
        private const string LAST_OPERATOR_NAME = "LAST_OPERATOR_NAME";
        public static string LastOperatorName { 
            get => Preferences.Get(LAST_OPERATOR_NAME, string.Empty);         
            set => Preferences.Set(LAST_OPERATOR_NAME, value);
        }


        private const string PHOTO_RESOLUTION = "PHOTO_RESOLUTION";
        public static int PhotoResolution {
            get => Preferences.Get(PHOTO_RESOLUTION, 2);
            set => Preferences.Set(PHOTO_RESOLUTION, value);
        }


        private const string PHOTO_QUALITY = "PHOTO_QUALITY";
        public static int PhotoQuality {
            get => Preferences.Get(PHOTO_QUALITY, 80);
            set => Preferences.Set(PHOTO_QUALITY, value);
        }
    }
}
