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
            // Each call releases the previous player, then creates a new one in the field.
            mediaPlayer?.Release();
            mediaPlayer = Android.Media.MediaPlayer.Create(CrossCurrentActivity.Current.Activity, fileUri);

            // A file the player cannot read gives no player, and a length of 0.
            return mediaPlayer == null ? 0 : (double)mediaPlayer.Duration / 1000;
        }
    }
}
