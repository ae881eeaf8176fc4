using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scout.Tests
{
    /// <summary>Starts Scout as the launcher does and drives it through the screen's commands.</summary>
    public static class ScoutApp
    {
        public static string Device => StandIn.Phone.Root;

        /// <summary>A device as new: no data, files, settings or granted permissions.</summary>
        public static void Wipe(string gps = null, string compass = null, string camera = null, string sdk = null)
        {
            Environment.SetEnvironmentVariable("SCOUT_GPS", gps);
            Environment.SetEnvironmentVariable("SCOUT_COMPASS", compass);
            Environment.SetEnvironmentVariable("SCOUT_CAMERA", camera);
            Environment.SetEnvironmentVariable("SCOUT_SDK", sdk);
            Android.App.Application.Context.StopService(new Android.Content.Intent(null, typeof(Droid.Services.ItineraryService)));
            if (!started) File.Delete(Path.Combine(StandIn.Phone.Files, "Databases", "ScoutSQLite.db3"));
            var db = started ? Scout.App.Database.DbConnection : null;
            if (started) foreach (var table in new[] { typeof(TourEntity), typeof(SurveyEntity), typeof(SurveyWorkListEntity), typeof(ItineraryEntity),
                         typeof(WorkListEntity), typeof(ElementWorkListEntity), typeof(ValueElementWorkListEntity) })
                db.ExecuteAsync($"DELETE FROM \"{db.GetMappingAsync(table).Result.TableName}\"").Wait();
            foreach (var dir in Directory.GetDirectories(Device).Concat(Directory.GetDirectories(StandIn.Phone.Files)))
                if (!dir.EndsWith("Databases") && !dir.EndsWith("files")) Directory.Delete(dir, true);
            File.Delete(Path.Combine(Device, "shared_prefs.json"));
        }

        /// <summary>A start of the app as Android's launcher does it.</summary>
        public static void Start()
        {
            // ReactiveUI as in the program: its main thread scheduler is the UI loop on every thread, not only the runner's.
            Splat.ModeDetector.OverrideModeDetector(Splat.ModeDetection.Mode.Run);
            Screen.Launch(typeof(Droid.MainActivity).Assembly);
            started = true;
        }

        static bool started;

        /// <summary>A first start answered up to the home page, with location granted.</summary>
        public static void StartAtHome(string gps = null, string compass = null, string camera = null, string sdk = null)
        {
            Wipe(gps, compass, camera, sdk);
            Grant("LocationAlways");
            Xamarin.Essentials.Preferences.Set("VersionTracking.Versions", "1.0");
            Start();
            Answer("Infos géolocalisation", "Ok");
        }

        public static void Grant(params string[] permissions)
        {
            foreach (var permission in permissions) Xamarin.Essentials.Preferences.Set("Permission." + permission, "Granted");
        }

        /// <summary>A start on the visit's page.</summary>
        public static void OpenVisit(string name)
        {
            Start();
            Answer("Infos géolocalisation", "Ok");
            Send("tap " + Number(name));
            WaitFor("LA VISITE]");
        }

        /// <summary>A two-level work list: Porte (Cassée), Fenêtre.</summary>
        public static string SeedWorkList()
        {
            var lists = new WorkListManager();
            lists.CreateWorkList(new WorkListJSON { Id = "wl", Name = "Bâtiment", CreatedDate = DateTime.Now }).Wait();
            lists.CreateElementWorkList("wl", "e1", null, "Porte", TypeElementWorkList.Categorie, true, 1).Wait();
            lists.CreateElementWorkList("wl", "e11", "e1", "Cassée", TypeElementWorkList.CheckBox, false, 1).Wait();
            lists.CreateElementWorkList("wl", "e2", null, "Fenêtre", TypeElementWorkList.CheckBox, false, 2).Wait();
            return "wl";
        }

        public static int Count<T>() where T : new() => Scout.App.Database.DbConnection.Table<T>().CountAsync().Result;

        public static string Text => Screen.Current.Text;

        /// <summary>Waits until the screen shows the text; returns the screen.</summary>
        public static string WaitFor(string text, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string screen;
            while (!(screen = Text).Contains(text))
            {
                if (DateTime.Now > until) throw new Xunit.Sdk.XunitException($"'{text}' is not on the screen:\n{screen}");
                Thread.Sleep(50);
            }
            return screen;
        }

        public static void Send(string command) => Assert.Null(Screen.Current.Send(command));

        /// <summary>The number the screen gives to the element that shows the text.</summary>
        public static string Number(string text)
        {
            var screen = WaitFor(text);
            var match = Regex.Match(screen, @"(\d+(?:\.\d+)?):(?:(?!\d+(?:\.\d+)?:)[^\r\n])*?\[?" + Regex.Escape(text));
            Assert.True(match.Success, $"no element shows '{text}':\n{screen}");
            return match.Groups[1].Value;
        }

        public static void Tap(string text) => Send("tap " + Number(text));

        public static void Type(string field, string text) => Send($"type {Number(field)} {text}");

        /// <summary>Waits for the dialog titled so and answers it with the choice.</summary>
        public static void Answer(string title, string choice)
        {
            var screen = WaitFor("+-- " + title);
            var match = Regex.Match(screen, @"\| (\d+)\) " + Regex.Escape(choice) + @"\r?$", RegexOptions.Multiline);
            Assert.True(match.Success, $"no choice '{choice}':\n{screen}");
            Send(match.Groups[1].Value);
        }
    }
}
