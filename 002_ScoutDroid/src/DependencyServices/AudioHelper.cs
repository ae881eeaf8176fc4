using Scout.Core.Audio;
using Android.Net;
using Plugin.CurrentActivity;

namespace Scout.Droid.DependencyServices
{
    public class AudioHelper : IAudioHelper
    {
        private Android.Media.MediaPlayer mediaPlayer;

        /// <summary>
        /// Returns the length in seconds; Duration is in milliseconds, so 2500 gives 2.5.
        /// </summary>
        public double GetDuration(string filePath)
        {
            Uri fileUri = Android.Net.Uri.Parse(filePath);
            // Each call creates a new player and replaces the field.
            mediaPlayer = Android.Media.MediaPlayer.Create(CrossCurrentActivity.Current.Activity, fileUri);

            return (double)mediaPlayer.Duration / 1000;
        }
    }
}
