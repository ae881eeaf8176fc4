/*
 * Drives the app through its screens to check a visit's archive, both when it is handed to the
 * share sheet and when it is exported to Download/Scout. A tour is first built through the logic
 * managers, then each test opens the visit by its name, taps a button and answers the dialogs by
 * their text. The checks then read the zip's entry names and the JSON and text entries inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class ArchiveTests
    {
        /// <summary>A visit with a two-level work list, two surveys (the second saved first) and a route point.</summary>
        static void SeedVisit()
        {
            var tours = new TourManager();
            var tourId = tours.CreateTour("Anne", "Nord", SeedWorkList()).Wait();
            File.WriteAllText(FileUtils.GetPhotoPath("p.jpg"), "jpeg");
            File.WriteAllText(FileUtils.GetRecordPath("r.wav"), "wav");
            var surveys = new SurveyManager();
            surveys.CreateSurvey(tourId, 2, null, "second", null, null, null, new List<ValueElementWorkListEntity>()).Wait();
            surveys.CreateSurvey(tourId, 1, "p.jpg", "first", "r.wav", new Xamarin.Essentials.Location(48, 2) { Altitude = 35 }, 90,
                new List<ValueElementWorkListEntity> { new ValueElementWorkListEntity { IdElement = "e11", Value = "True" } }).Wait();
            new ItineraryManager().CreateItinerary("i1", tourId, DateTime.Now, new Plugin.Geolocator.Abstractions.Position { Latitude = 48, Longitude = 2 }).Wait();
            tours.SaveTour(tours.LoadTour(tourId).Wait()).Wait();
        }

        [Fact]
        public void SharingHandsTheVisitArchiveToTheShareSheet()
        {
            StartAtHome();
            Grant("StorageWrite");
            SeedVisit();
            OpenVisit("Nord");
            Tap("Partager la visite");
            // The share sheet prints its title and the file path joined by " : ", so the path is
            // taken from that text; the title ends with today's date as dd/MM/yy.
            var sheet = WaitFor("+-- Fichiers visite SCOUT - Exporté le " + DateTime.Now.ToString("dd/MM/yy"));
            var path = Regex.Match(sheet, @" : (\S+\.SCOUT\.zip)").Groups[1].Value;
            Assert.Matches(@"_Anne_Nord\.SCOUT\.zip$", path);
            using (var zip = ZipFile.OpenRead(path))
            {
                // Backslashes are turned into slashes and the names are sorted ordinally, so the
                // six entries compare in a fixed order on any platform.
                Assert.Equal(new[] { "Audios/r.wav", "Itineraires.json", "Photos/p.jpg", "Recap.txt", "Releves.json", "WorkList.json" },
                    zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal));
                string Read(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                Assert.StartsWith("Anne;Nord;", Read("Recap.txt"));
                var surveys = JArray.Parse(Read("Releves.json"));
                // The survey numbered 1 ("first") is expected ahead of the one numbered 2,
                // although SeedVisit creates number 2 first.
                Assert.Equal(new[] { "first", "second" }, surveys.Select(s => (string)s["CommentaireTexte"]));
                Assert.Equal("e11", (string)surveys[0]["ListeElementsMetierReleve"][0]["IdElement"]);
                // The second survey was created with a null location, and its Latitude is expected
                // as the string NaN.
                Assert.Equal("NaN", (string)surveys[1]["Latitude"]);
                Assert.Equal("Cassée", (string)JObject.Parse(Read("WorkList.json"))["ListeElementWorkList"][0]["ListeSousElements"][0]["Label"]);
                Assert.Single(JArray.Parse(Read("Itineraires.json")));
            }
            // Once the archive is shared, no working folder is expected to remain under Exports in
            // the app's files folder.
            Assert.Empty(Directory.GetDirectories(Path.Combine(StandIn.Phone.Files, "Exports")));
        }

        [Theory]
        [InlineData("29")]
        [InlineData("28")]
        public void ExportingPublishesTheArchiveInDownloadScout(string sdk)
        {
            StartAtHome(sdk: sdk);
            // Without this grant the app asks for storage access first, as the refused-permission
            // test below shows.
            Grant("StorageWrite");
            SeedVisit();
            OpenVisit("Nord");
            Tap("Exporter la visite");
            Answer("Export réussi", "Ok");
            var published = Directory.GetFiles(Path.Combine(Device, "Download", "Scout"));
            var created = Scout.App.Database.DbConnection.Table<TourEntity>().FirstAsync().Result.CreatedDate;
            // The name is the tour's creation time as yyyy-MM-dd_HHmmss followed by _Anne_Nord.
            // That time is read back from the database so the name matches to the second.
            Assert.Equal($"{created:yyyy-MM-dd_HHmmss}_Anne_Nord.SCOUT.zip", Path.GetFileName(Assert.Single(published)));
            using (var zip = ZipFile.OpenRead(published[0])) Assert.Equal(6, zip.Entries.Count);
        }

        [Fact]
        public void SurveysSharingANumberAreAllExported()
        {
            StartAtHome();
            Grant("StorageWrite");
            var tours = new TourManager();
            var tourId = tours.CreateTour("Anne", "Nord").Wait();
            var surveys = new SurveyManager();
            // Both surveys get number 1, and a Releves.json count of 2 shows that neither is
            // dropped for sharing its number.
            foreach (var comment in new[] { "a", "b" })
                surveys.CreateSurvey(tourId, 1, null, comment, null, null, null, new List<ValueElementWorkListEntity>()).Wait();
            tours.SaveTour(tours.LoadTour(tourId).Wait()).Wait();
            OpenVisit("Nord");
            Tap("Exporter la visite");
            Answer("Export réussi", "Ok");
            using (var zip = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(Device, "Download", "Scout")).Single()))
                Assert.Equal(2, JArray.Parse(new StreamReader(zip.GetEntry("Releves.json").Open()).ReadToEnd()).Count);
        }

        [Fact]
        public void AVisitWithoutSurveyIsNotShared()
        {
            StartAtHome();
            new TourManager().CreateTour("Anne", "Nord").Wait();
            OpenVisit("Nord");
            Tap("Partager la visite");
            // With no survey the app stops at the Donnée manquante alert, and no Archives folder
            // is created.
            Answer("Donnée manquante", "Ok");
            Assert.False(Directory.Exists(Path.Combine(StandIn.Phone.Files, "Archives")));
        }

        [Fact]
        public void ARefusedStoragePermissionStopsTheExport()
        {
            StartAtHome();
            SeedVisit();
            OpenVisit("Nord");
            Tap("Exporter la visite");
            Answer("Autoriser Scout à accéder aux photos", "Refuser");
            // After the refusal, choosing Plus tard leads back to the visit screen with its export
            // button, and nothing is published.
            Answer("Permission requise", "Plus tard");
            WaitFor("[Exporter la visite]");
            Assert.False(Directory.Exists(Path.Combine(Device, "Download", "Scout")));
        }
    }
}
