// Stand-ins for Plugin.Geolocator, Plugin.Media, Plugin.AudioRecorder, Plugin.FilePicker and FFImageLoading.Forms:
// only the members Scout calls. The GPS replays SCOUT_GPS, the camera takes SCOUT_CAMERA, the recorder writes a
// real WAV of the time recorded (silence: no microphone is attached), the gallery and file pickers ask at the screen.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Xamarin.Essentials;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public DateTimeOffset Timestamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Accuracy { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;
        public Position Position { get; }
    }

    public enum ActivityType { Other, AutomotiveNavigation, Fitness, OtherNavigation }

    public class ListenerSettings
    {
        public ActivityType ActivityType { get; set; }
        public bool AllowBackgroundUpdates { get; set; }
        public bool DeferLocationUpdates { get; set; }
        public double? DeferralDistanceMeters { get; set; }
        public TimeSpan? DeferralTime { get; set; }
        public bool PauseLocationUpdatesAutomatically { get; set; }
        public bool ListenForSignificantChanges { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsListening { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new Geolocator();

        /// <summary>The GPS gives a fix a second, while SCOUT_GPS has one.</summary>
        class Geolocator : IGeolocator
        {
            Timer timer;
            public double DesiredAccuracy { get; set; }
            public bool IsListening => timer != null;
            public event EventHandler<PositionEventArgs> PositionChanged;

            /// <summary>
            /// The minimum time, distance, heading flag, listener settings and DesiredAccuracy are
            /// ignored here, and a fix is polled every second; Plugin.Geolocator uses them to space
            /// and tune its updates.
            /// </summary>
            public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings)
            {
                timer = new Timer(_ =>
                {
                    var fix = Gps.Fix();
                    if (fix != null)
                        PositionChanged?.Invoke(this, new PositionEventArgs(new Position
                        {
                            Timestamp = fix.Timestamp, Latitude = fix.Latitude, Longitude = fix.Longitude,
                            Altitude = fix.Altitude ?? 0, Accuracy = fix.Accuracy ?? 0
                        }));
                }, null, 0, 1000);
                return Task.FromResult(true);
            }

            public Task<bool> StopListeningAsync()
            {
                timer?.Dispose();
                timer = null;
                return Task.FromResult(true);
            }
        }
    }
}

namespace Plugin.Media.Abstractions
{
    /// <summary>The package's numbers: Scout stores the size as an int.</summary>
    public enum PhotoSize { Small = 0, Medium = 1, Large = 2, Full = 3 }

    public enum CameraDevice { Rear, Front }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public bool SaveMetaData { get; set; } = true;
    }

    public class StoreCameraMediaOptions : PickMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path) => Path = path;
        public string Path { get; }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new Media();

        class Media : IMedia
        {
            public Task<bool> Initialize() => Task.FromResult(true);
            public bool IsCameraAvailable => File.Exists(Phone.Setting("SCOUT_CAMERA") ?? "");
            public bool IsTakePhotoSupported => true;
            public bool IsPickPhotoSupported => true;

            /// <summary>The camera's shot is the JPEG of SCOUT_CAMERA, stored in the app's external Pictures folder.</summary>
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
            {
                // Size and quality only appear in the message and the JPEG is copied unchanged,
                // while Plugin.Media resizes and recompresses the photo by these options.
                Phone.Show($"[camera] photo taken, size {options.PhotoSize}, quality {options.CompressionQuality} %");
                return Task.FromResult(Store(Phone.Setting("SCOUT_CAMERA")));
            }

            /// <summary>The gallery: the user gives the photo's path.</summary>
            public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options)
            {
                var path = await Phone.Ask("Galerie : chemin de la photo", null);
                return path != null && File.Exists(path) ? Store(path) : null;
            }

            static MediaFile Store(string source)
            {
                var path = System.IO.Path.Combine(Phone.Dir("external", "files", "Pictures"), $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                File.Copy(source, path, true);
                return new MediaFile(path);
            }
        }
    }
}

namespace Plugin.AudioRecorder
{
    /// <summary>Records from the phone's microphone: none is attached here, so the WAV holds silence for the time recorded.</summary>
    public class AudioRecorderService
    {
        const int SampleRate = 16000;
        DateTime started;
        TaskCompletionSource<string> recorded;

        public string FilePath { get; set; }
        /// <summary>
        /// Neither flag has any effect here, so recording lasts until StopRecording, whereas the
        /// plugin can stop on its own on silence or after its timeout.
        /// </summary>
        public bool StopRecordingOnSilence { get; set; }
        public bool StopRecordingAfterTimeout { get; set; }

        public Task<Task<string>> StartRecording()
        {
            started = DateTime.Now;
            recorded = new TaskCompletionSource<string>();
            return Task.FromResult(recorded.Task);
        }

        public Task StopRecording(bool continueProcessing = true)
        {
            var samples = (int)((DateTime.Now - started).TotalSeconds * SampleRate);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var writer = new BinaryWriter(File.Create(FilePath)))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray()); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                writer.Write(SampleRate); writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(samples * 2); writer.Write(new byte[samples * 2]);
            }
            recorded?.TrySetResult(FilePath);
            return Task.CompletedTask;
        }
    }

    /// <summary>Plays for the file's length, then raises FinishedPlaying on the main thread.</summary>
    public class AudioPlayer
    {
        CancellationTokenSource playing;
        public event EventHandler FinishedPlaying;

        public void Play(string fileName)
        {
            var length = Android.Media.MediaPlayer.Create(null, Android.Net.Uri.Parse(fileName)).Duration;
            playing = new CancellationTokenSource();
            Task.Delay(length, playing.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled) Xamarin.Forms.Device.BeginInvokeOnMainThread(() => FinishedPlaying?.Invoke(this, EventArgs.Empty));
            });
        }

        public void Pause() => playing?.Cancel();
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string filePath) => FilePath = filePath;
        public string FilePath { get; }
    }

    public interface IFilePicker
    {
        Task<FileData> PickFile(string[] allowedTypes = null);
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public static class CrossFilePicker
    {
        public static IFilePicker Current { get; } = new Picker();

        /// <summary>The system file picker: the user gives the file's path.</summary>
        class Picker : IFilePicker
        {
            public async Task<FileData> PickFile(string[] allowedTypes)
            {
                var path = await Phone.Ask("Choisir un fichier : chemin", null);
                return path != null && File.Exists(path) ? new FileData(path) : null;
            }
        }
    }
}

namespace FFImageLoading.Forms
{
    /// <summary>A Forms Image: the screen shows its source, so there is nothing to cache.</summary>
    public class CachedImage : Xamarin.Forms.Image
    {
        /// <summary>
        /// These are stored but never read here, whereas FFImageLoading uses them to cache, fade in
        /// and downsample the image.
        /// </summary>
        public TimeSpan? CacheDuration { get; set; }
        public bool FadeAnimationEnabled { get; set; }
        public bool DownsampleToViewSize { get; set; }
    }
}
