// Stand-in for the phone itself: its storage (a folder on this machine), its settings and the user at the screen.
using System;
using System.IO;
using System.Threading.Tasks;

namespace StandIn
{
    public static class Phone
    {
        /// <summary>SCOUT_DEVICE, else a folder under the user's home.</summary>
        public static string Root => Directory.CreateDirectory(Setting("SCOUT_DEVICE")
            ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".scout-device")).FullName;

        /// <summary>The app's private files: Environment.SpecialFolder.Personal, as on Android.</summary>
        public static string Files => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(Root, Path.Combine(parts))).FullName;

        public static string Setting(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>Asks the user at the screen: one of the choices, or free text when there are none; null when dismissed.</summary>
        public static Func<string, string[], Task<string>> Ask = (question, choices) => Task.FromResult<string>(null);

        /// <summary>One line on the screen.</summary>
        public static Action<string> Show = Console.WriteLine;

        public static void Log(string file, string line) =>
            File.AppendAllText(Path.Combine(Root, file), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }
}
