// Stand-in for Xamarin.Essentials (served, but off Android and iOS every call throws): only the members Scout
// calls. Preferences and versions persist in the device folder, the GPS and compass come from SCOUT_GPS and
// SCOUT_COMPASS, permission requests and the share sheet ask the user at the screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using StandIn;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Nothing is done here; in Xamarin.Essentials this call keeps the activity that later
        /// Android calls depend on.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }

    public static class Preferences
    {
        static readonly object gate = new object();
        static string File => Path.Combine(Phone.Root, "shared_prefs.json");

        static Dictionary<string, string> Load() => System.IO.File.Exists(File)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
            : new Dictionary<string, string>();

        static string Read(string key) { lock (gate) return Load().TryGetValue(key, out var v) ? v : null; }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                var all = Load();
                all[key] = value;
                System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(all));
            }
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;
        public static int Get(string key, int defaultValue) => int.TryParse(Read(key), out var v) ? v : defaultValue;
        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, int value) => Write(key, value.ToString());
    }

    public static class VersionTracking
    {
        const string Versions = "VersionTracking.Versions";

        /// <summary>Records this launch's version; the first launch is the one that finds no version recorded.</summary>
        public static void Track()
        {
            var versions = Preferences.Get(Versions, "");
            IsFirstLaunchEver = versions.Length == 0;
            if (!versions.Split('|').Contains(AppInfo.VersionString))
                Preferences.Set(Versions, versions.Length == 0 ? AppInfo.VersionString : versions + "|" + AppInfo.VersionString);
        }

        public static bool IsFirstLaunchEver { get; private set; }
    }

    /// <summary>Reads the app's label and versions from its AndroidManifest.xml.</summary>
    public static class AppInfo
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        static XElement Manifest => XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;

        public static string Name => (string)Manifest.Element("application").Attribute(android + "label");
        public static string VersionString => (string)Manifest.Attribute(android + "versionName");
        public static string BuildString => (string)Manifest.Attribute(android + "versionCode");
        public static void ShowSettingsUI() => Phone.Show($"[Android] opens the settings of {Name}");
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    /// <summary>Android's permission dialogs: a grant is remembered in the device folder, a refusal asks again next time.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
            internal abstract string Request { get; }
        }

        public class LocationAlways : BasePermission { internal override string Request => "accéder à la position de cet appareil, même en arrière-plan"; }
        public class StorageWrite : BasePermission { internal override string Request => "accéder aux photos, contenus multimédias et fichiers de votre appareil"; }
        public class Camera : BasePermission { internal override string Request => "prendre des photos et enregistrer des vidéos"; }
        public class Photos : BasePermission { internal override string Request => "accéder aux photos de votre appareil"; }
        public class Microphone : BasePermission { internal override string Request => "enregistrer des contenus audio"; }

        static string Key<T>() => "Permission." + typeof(T).Name;

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(Preferences.Get(Key<T>(), "") == "Granted" ? PermissionStatus.Granted : PermissionStatus.Denied);

        public static async Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            if (await CheckStatusAsync<T>() == PermissionStatus.Granted) return PermissionStatus.Granted;
            const string allow = "Autoriser";
            var answer = await Phone.Ask($"Autoriser {AppInfo.Name} à {new T().Request} ?", new[] { allow, "Refuser" });
            if (answer != allow) return PermissionStatus.Denied;
            Preferences.Set(Key<T>(), "Granted");
            return PermissionStatus.Granted;
        }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class Location
    {
        public Location() { }
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? Accuracy { get; set; }
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync() => GetLocationAsync(new GeolocationRequest());

        /// <summary>The current fix of SCOUT_GPS; location off when it is unset.</summary>
        public static async Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            // The request's accuracy and timeout are not used here, whereas Xamarin.Essentials
            // uses them while it waits for a fix.
            if (await Permissions.CheckStatusAsync<Permissions.LocationAlways>() != PermissionStatus.Granted)
                throw new PermissionException("Permission LocationWhenInUse was not granted: Denied");
            return Gps.Fix() ?? throw new FeatureNotEnabledException("Location services are not enabled on device.");
        }
    }

    /// <summary>SCOUT_GPS: "lat,lon[,alt[,accuracy]]", or the path of a file of such lines replayed one a second.</summary>
    public static class Gps
    {
        static DateTime? start;

        public static Location Fix()
        {
            var setting = Phone.Setting("SCOUT_GPS");
            if (setting == null) return null;
            var lines = System.IO.File.Exists(setting)
                ? System.IO.File.ReadAllLines(setting).Where(l => l.Trim().Length > 0).ToArray()
                : new[] { setting };
            if (start == null) start = DateTime.Now;
            var line = lines[Math.Min(lines.Length - 1, (int)(DateTime.Now - start.Value).TotalSeconds)];
            var parts = line.Split(',').Select(p => double.Parse(p.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Location(parts[0], parts[1])
            {
                Altitude = parts.Length > 2 ? parts[2] : (double?)null,
                Accuracy = parts.Length > 3 ? parts[3] : (double?)null
            };
        }
    }

    public enum SensorSpeed { Default, UI, Game, Fastest }

    public struct CompassData
    {
        public CompassData(double heading) => HeadingMagneticNorth = heading;
        public double HeadingMagneticNorth { get; }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading) => Reading = reading;
        public CompassData Reading { get; }
    }

    /// <summary>The heading of SCOUT_COMPASS, read twenty times a second while monitoring; no compass when it is unset.</summary>
    public static class Compass
    {
        static Timer timer;
        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;
        public static bool IsMonitoring => timer != null;

        /// <summary>
        /// The sensor speed and the low-pass filter are ignored here and a reading comes every 50
        /// ms whatever the speed; Xamarin.Essentials sets the sensor's rate from the speed and can
        /// smooth the headings.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
        {
            var setting = Phone.Setting("SCOUT_COMPASS") ?? throw new FeatureNotSupportedException("Compass is not supported on this device.");
            var heading = double.Parse(setting, System.Globalization.CultureInfo.InvariantCulture);
            // Calling Start while already monitoring creates a new timer here and drops the
            // reference to the running one; Xamarin.Essentials throws InvalidOperationException
            // instead.
            timer = new Timer(_ => ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(heading))), null, 0, 50);
        }

        public static void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            Phone.Show(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Android] opens the map at {0}, {1} ({2})", location.Latitude, location.Longitude, options.Name));
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>The phone has a browser and a mail app.</summary>
        public static Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(new[] { "http", "https", "mailto" }.Contains(uri.Scheme));

        public static Task OpenAsync(Uri uri)
        {
            Phone.Show($"[Android] opens {uri}");
            return Task.CompletedTask;
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>The share sheet, at the screen.</summary>
        public static Task RequestAsync(ShareFileRequest request) =>
            Phone.Ask($"{request.Title} : {request.File.FullPath}", new[] { "Fermer" });
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
    }
}
