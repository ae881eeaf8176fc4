// Stand-in for Mono.Android: only the members the Android head calls, doing their work on this machine
// (storage in the device folder, services run in-process, notifications on the terminal screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    public class Application : Content.Context
    {
        /// <summary>
        /// Android's Application.Context is the app context; here PerformCreate sets it to the
        /// activity.
        /// </summary>
        public static Content.Context Context { get; internal set; } = new Content.Context();
    }

    public class Activity : Content.Context
    {
        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }

        /// <summary>What Android does when it starts the activity.</summary>
        public void PerformCreate(OS.Bundle savedInstanceState)
        {
            Application.Context = this;
            OnCreate(savedInstanceState);
        }
    }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Content.Context
    {
        internal static readonly Dictionary<Type, Service> Running = new Dictionary<Type, Service>();
        int notificationId;

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Content.Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public abstract OS.IBinder OnBind(Content.Intent intent);

        public void StartForeground(int id, Notification notification)
        {
            notificationId = id;
            NotificationManager.Instance.Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification) NotificationManager.Instance.Cancel(notificationId);
        }

        public void StopSelf()
        {
            // Calls OnDestroy at once, on the caller's thread, where Android only asks for the
            // stop and calls OnDestroy later on the main thread.
            if (Running.TryGetValue(GetType(), out var running) && running == this)
            {
                Running.Remove(GetType());
                OnDestroy();
            }
        }
    }

    public class Notification
    {
        public string Title, Text;
        public bool Ongoing;
        public int SmallIcon, Color;
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id; Name = name; Importance = importance;
        }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public int LightColor { get; set; }
        public bool Lights { get; private set; }
        public bool Vibration { get; private set; }
        public void EnableLights(bool lights) => Lights = lights;
        public void EnableVibration(bool vibration) => Vibration = vibration;
    }

    /// <summary>The status bar: the notifications posted now, shown by the screen.</summary>
    public class NotificationManager
    {
        public static readonly NotificationManager Instance = new NotificationManager();
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        public readonly Dictionary<int, Notification> Posted = new Dictionary<int, Notification>();
        public event Action Changed;

        public NotificationChannel GetNotificationChannel(string id) => channels.TryGetValue(id, out var c) ? c : null;
        /// <summary>
        /// Replaces any channel with the same id outright, where Android keeps the existing
        /// channel's importance and updates only fields such as its name and description.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) => channels[channel.Id] = channel;

        public void Notify(int id, Notification notification)
        {
            lock (Posted) Posted[id] = notification;
            Changed?.Invoke();
        }

        public void Cancel(int id)
        {
            lock (Posted) Posted.Remove(id);
            Changed?.Invoke();
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, UiMode = 512, SmallestScreenSize = 2048, ScreenLayout = 256 }
}

namespace Android.Content
{
    public class Context
    {
        public const string SensorService = "sensor";
        public const string NotificationService = "notification";

        public virtual object GetSystemService(string name)
        {
            switch (name)
            {
                case SensorService: return new Hardware.SensorManager();
                case NotificationService: return App.NotificationManager.Instance;
                default: return null;
            }
        }

        public Res.Resources Resources { get; } = new Res.Resources();
        /// <summary>
        /// Always null, whereas Android returns the context's theme.
        /// </summary>
        public Res.Resources.Theme Theme => null;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Phone.Dir("external", "files", type ?? ""));

        /// <summary>
        /// Only prints the action; no activity is started.
        /// </summary>
        public virtual void StartActivity(Intent intent) => Phone.Show($"[Android] opens {intent.Action}");

        /// <summary>
        /// Runs the service in-process and synchronously, with startId 1 every time, where Android
        /// gives each start a new startId.
        /// </summary>
        public ComponentName StartForegroundService(Intent service)
        {
            var type = service.Component;
            if (!App.Service.Running.TryGetValue(type, out var running))
            {
                running = (App.Service)Activator.CreateInstance(type);
                App.Service.Running[type] = running;
                running.OnCreate();
            }
            running.OnStartCommand(service, 0, 1);
            return new ComponentName(type);
        }

        public bool StopService(Intent service)
        {
            if (!App.Service.Running.TryGetValue(service.Component, out var running)) return false;
            running.StopSelf();
            return true;
        }
    }

    public class ComponentName
    {
        public ComponentName(Type type) => ClassName = type.FullName;
        public string ClassName { get; }
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        public Intent(string action) => Action = action;
        public Intent(Context context, Type type) => Component = type;
        public string Action { get; private set; }
        public Type Component { get; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;
    }

    public class ContentValues
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void Put(string key, string value) => Values[key] = value;
        public void Put(string key, long value) => Values[key] = value;
        public void Put(string key, bool value) => Values[key] = value;
        public void Clear() => Values.Clear();
        internal T Get<T>(string key) => Values.TryGetValue(key, out var v) ? (T)v : default;
    }

    /// <summary>MediaStore's downloads collection: an entry is a file in the device's public storage.</summary>
    public class ContentResolver
    {
        const string PendingPrefix = ".pending-";

        public Net.Uri Insert(Net.Uri uri, ContentValues values)
        {
            if (uri != Provider.MediaStore.Downloads.ExternalContentUri) return null;
            var dir = Phone.Dir(values.Get<string>(Provider.MediaStore.MediaColumns.RelativePath).Split('/'));
            var name = values.Get<string>(Provider.MediaStore.MediaColumns.DisplayName);
            var path = Path.Combine(dir, (values.Get<bool>(Provider.MediaStore.MediaColumns.IsPending) ? PendingPrefix : "") + name);
            File.Create(path).Dispose();
            return Net.Uri.Parse(path);
        }

        public OS.ParcelFileDescriptor OpenFileDescriptor(Net.Uri uri, string mode) =>
            new OS.ParcelFileDescriptor(new FileStream(uri.Path, mode.Contains("w") ? FileMode.Create : FileMode.Open));

        /// <summary>
        /// Ignores the where clause and its arguments, acts only on clearing IsPending, and always
        /// returns 1, where Android returns the number of rows changed.
        /// </summary>
        public int Update(Net.Uri uri, ContentValues values, string where, string[] selectionArgs)
        {
            var name = Path.GetFileName(uri.Path);
            if (values.Values.ContainsKey(Provider.MediaStore.MediaColumns.IsPending)
                && !values.Get<bool>(Provider.MediaStore.MediaColumns.IsPending) && name.StartsWith(PendingPrefix))
            {
                var published = Path.Combine(Path.GetDirectoryName(uri.Path), name.Substring(PendingPrefix.Length));
                if (File.Exists(published)) File.Delete(published);
                File.Move(uri.Path, published);
            }
            return 1;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public class Theme { }

        /// <summary>Looks the id up in the app's Resource.Color and its value in Resources/values/colors.xml.</summary>
        public int GetColor(int id, Theme theme)
        {
            var name = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(a.GetName().Name + ".Resource+Color"))
                .Where(t => t != null)
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .First(f => (int)f.GetValue(null) == id).Name;
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "values", "colors.xml");
            var value = XDocument.Load(file).Root.Elements("color").First(e => (string)e.Attribute("name") == name).Value.Trim();
            return unchecked((int)Convert.ToUInt32((value.Length == 7 ? "FF" : "") + value.TrimStart('#'), 16));
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        Color(int argb) => this.argb = argb;
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static explicit operator int(Color color) => color.argb;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }
}

namespace Android.Hardware
{
    public enum SensorType { Accelerometer = 1, MagneticField = 2 }

    public class Sensor
    {
        public SensorType Type { get; internal set; }
    }

    /// <summary>The phone's two compass sensors are there only when SCOUT_COMPASS gives a heading.</summary>
    public class SensorManager
    {
        public Sensor GetDefaultSensor(SensorType type) => Phone.Setting("SCOUT_COMPASS") == null ? null : new Sensor { Type = type };
    }
}

namespace Android.Media
{
    public interface IOnScanCompletedListener { }

    public static class MediaScannerConnection
    {
        /// <summary>
        /// Only logs each path, and the listener is never called, unlike Android, which scans each
        /// file and reports it to the listener.
        /// </summary>
        public static void ScanFile(Content.Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            foreach (var path in paths) Phone.Log("media-scanner.log", path);
        }
    }

    /// <summary>Reads the length of a WAV file from its header.</summary>
    public class MediaPlayer
    {
        public int Duration { get; private set; }

        /// <summary>A read header holds no native player.</summary>
        public void Release() { }

        /// <summary>
        /// Reads only WAV headers, where Android's MediaPlayer.Create decodes many formats.
        /// </summary>
        public static MediaPlayer Create(Content.Context context, Net.Uri uri)
        {
            using (var reader = new BinaryReader(File.OpenRead(uri.Path)))
            {
                reader.ReadBytes(12); // RIFF, size, WAVE
                int byteRate = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var chunk = new string(reader.ReadChars(4));
                    var size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        var fmt = reader.ReadBytes(size);
                        byteRate = BitConverter.ToInt32(fmt, 8);
                    }
                    else if (chunk == "data")
                    {
                        return new MediaPlayer { Duration = (int)(size * 1000L / byteRate) };
                    }
                    else reader.ReadBytes(size);
                }
            }
            return null;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        Uri(string text) => this.text = text;
        readonly string text;
        public static Uri Parse(string text) => new Uri(text);
        public string Path => text.StartsWith("file://") ? text.Substring(7) : text;
        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public class Bundle { }

    public interface IBinder { }

    public enum BuildVersionCodes { Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>SCOUT_SDK, default 29.</summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(Phone.Setting("SCOUT_SDK") ?? "29");
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Phone.Dir(type));
    }

    public class ParcelFileDescriptor : IDisposable
    {
        internal readonly Stream Stream;
        internal ParcelFileDescriptor(Stream stream) => Stream = stream;
        public void Dispose() => Stream.Dispose();

        public class AutoCloseOutputStream : Java.IO.OutputStream
        {
            public AutoCloseOutputStream(ParcelFileDescriptor descriptor) : base(descriptor.Stream) { }
        }
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class MediaColumns
        {
            public const string MimeType = "mime_type";
            public const string RelativePath = "relative_path";
            public const string Title = "title";
            public const string DisplayName = "_display_name";
            public const string Size = "_size";
            public const string IsPending = "is_pending";
        }

        public static class Downloads
        {
            public static readonly Net.Uri ExternalContentUri = Net.Uri.Parse("content://media/external/downloads");
        }
    }

    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Does nothing here; in Xamarin.Android it updates the resource ids in the Resource
        /// classes.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Always returns 0, where Android returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string message)
        {
            Console.WriteLine($"D/{tag}: {message}");
            return 0;
        }
    }
}

namespace Android.Views
{
    public class View
    {
        public Graphics.Drawables.Drawable Background { get; set; } = new Graphics.Drawables.Drawable();
        public bool VerticalScrollBarEnabled { get; set; } = true;
    }

    public class ViewGroup : View { }
}

namespace Android.Webkit
{
    public static class MimeTypeMap { }
}

namespace Android.Widget
{
    public class EditText : Views.View { }

    public class ListView : Views.ViewGroup
    {
        public int Selector { get; private set; }
        public void SetSelector(int resId) => Selector = resId;
    }
}
