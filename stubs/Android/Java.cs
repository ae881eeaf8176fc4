// Stand-in for Java.IO, Java.Lang, AndroidX.Core, Firebase.Crashlytics and Plugin.CurrentActivity:
// only the members the Android head calls.
using System;
using System.IO;
using StandIn;

namespace Java.IO
{
    public class File
    {
        readonly string path;
        public File(string path) => this.path = path;
        public File(File parent, string child) => path = Path.Combine(parent.path, child);
        public static readonly string Separator = "/";
        public string Name => Path.GetFileName(path);
        public string AbsolutePath => Path.GetFullPath(path);
        public bool IsDirectory => Directory.Exists(path);
        public long Length() => System.IO.File.Exists(path) ? new FileInfo(path).Length : 0;
        /// <summary>
        /// Returns true even when the directory already existed, where Java returns true only if it
        /// created it.
        /// </summary>
        public bool Mkdirs() => Directory.CreateDirectory(path).Exists;
        /// <summary>
        /// These three change no permissions and only report whether the path exists.
        /// </summary>
        public bool SetExecutable(bool executable, bool ownerOnly) => Exists;
        public bool SetReadable(bool readable, bool ownerOnly) => Exists;
        public bool SetWritable(bool writable, bool ownerOnly) => Exists;
        bool Exists => Directory.Exists(path) || System.IO.File.Exists(path);
    }

    public abstract class InputStream : IDisposable
    {
        protected readonly Stream Stream;
        protected InputStream(Stream stream) => Stream = stream;
        /// <summary>The bytes read, or -1 at the end of the stream.</summary>
        public int Read(byte[] buffer)
        {
            var read = Stream.Read(buffer, 0, buffer.Length);
            return read == 0 ? -1 : read;
        }
        public void Dispose() => Stream.Dispose();
    }

    public class FileInputStream : InputStream
    {
        public FileInputStream(File file) : base(System.IO.File.OpenRead(file.AbsolutePath)) { }
    }

    public abstract class OutputStream : IDisposable
    {
        protected readonly Stream Stream;
        protected OutputStream(Stream stream) => Stream = stream;
        public void Write(byte[] buffer, int offset, int count) => Stream.Write(buffer, offset, count);
        public void Dispose() => Stream.Dispose();
    }
}

namespace Java.Lang
{
    public class Throwable : System.Exception
    {
        Throwable(System.Exception exception) : base(exception.Message, exception) { }
        public static Throwable FromException(System.Exception exception) => new Throwable(exception);
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder
        {
            readonly Android.App.Notification notification = new Android.App.Notification();
            /// <summary>
            /// The context and channel id are ignored, so the built notification carries no
            /// channel.
            /// </summary>
            public Builder(Android.Content.Context context, string channelId) { }
            public Builder SetColor(int argb) { notification.Color = argb; return this; }
            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
            public Android.App.Notification Build() => notification;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static void StartForegroundService(Android.Content.Context context, Android.Content.Intent intent) =>
            context.StartForegroundService(intent);
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        public static int GetColor(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme) =>
            res.GetColor(id, theme);
    }
}

namespace Firebase.Crashlytics
{
    /// <summary>Records each exception in crashlytics.log in the device folder and says so on the screen.</summary>
    public class FirebaseCrashlytics
    {
        public static FirebaseCrashlytics Instance { get; } = new FirebaseCrashlytics();

        public void RecordException(Java.Lang.Throwable throwable)
        {
            Phone.Log("crashlytics.log", throwable.InnerException?.ToString() ?? throwable.ToString());
            Phone.Show($"[Crashlytics] {throwable.InnerException?.GetType().Name}: {throwable.Message}");
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }
        void Init(Android.App.Activity activity, Android.OS.Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        class CurrentActivity : ICurrentActivity
        {
            public Android.App.Activity Activity { get; set; }
            public void Init(Android.App.Activity activity, Android.OS.Bundle bundle) => Activity = activity;
        }
    }
}
