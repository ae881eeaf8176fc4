/*
 * Exercises the survey form of a started visit: photo with EXIF position, comment, voice notes,
 * work-list ticks, route recording, backgrounding, empty and cancelled forms, location off and
 * refused permissions. Every test starts through StartAtHome with the GPS fix and camera file it
 * needs and grants its own permissions. Most then open the form through OpenForm and check the
 * screen text, the database rows and the media folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class SurveyTests
    {
        /// <summary>
        /// The fourth field is 8, which RuleTests shows gives ACCURACY_HIGH, so the form can open.
        /// </summary>
        const string Gps = "48.8584,2.2945,35,8";

        /// <summary>
        /// Reads every survey row straight from the database, sorted by Index so assertions see the
        /// surveys in form order.
        /// </summary>
        static SurveyEntity[] Surveys() => Scout.App.Database.DbConnection.Table<SurveyEntity>().ToListAsync().Result.OrderBy(s => s.Index).ToArray();

        /// <summary>
        /// Needs a prior StartAtHome with a GPS fix; without one, the start button brings the GPS
        /// désactivé alert instead. Waits until the first form, numbered (1), is shown.
        /// </summary>
        static void OpenForm(string workListId = null)
        {
            new TourManager().CreateTour("Anne", "Nord", workListId).Wait();
            OpenVisit("Nord");
            Tap("DÉMARRER LA VISITE");
            WaitFor("Nouveau relevé  (1)");
        }

        [Fact]
        public void ASurveyWithCameraPhotoCommentAndPositionIsSaved()
        {
            // 45° 30′ N and 4° 15′ W give 45 + 30/60 = 45.5 and −(4 + 15/60) = −4.25, the values
            // the screen and the saved survey must show.
            var camera = Jpeg.WithGps(Path.Combine(Path.GetTempPath(), "camera.jpg"), new[] { 45d, 30, 0 }, "N", new[] { 4d, 15, 0 }, "W", 120, 180);
            StartAtHome(Gps, camera: camera);
            Grant("Camera", "StorageWrite");
            OpenForm();
            // The route notification is up as soon as the form is open.
            Assert.Contains("(notification) Itinéraire de la visite", Text);
            Tap("Ajoutez une photo");
            Assert.Contains("45.500000° / -4.250000° / Alt : 120m", WaitFor("photo_green"));
            Type("Ajoutez un commentaire à votre relevé", "Porte cassée");
            Tap("NOUVEAU");
            WaitFor("Nouveau relevé  (2)");
            var survey = Surveys().Single();
            Assert.Equal((1, "Porte cassée", 45.5, -4.25, 120d, 180d), (survey.Index, survey.Comment, survey.Latitude.Value, survey.Longitude.Value, survey.Altitude.Value, survey.Direction.Value));
            Assert.True(File.Exists(FileUtils.GetPhotoPath(survey.PhotoFileName)));
            // Saving a survey also stamps the visit's UpdatedDate.
            Assert.NotEqual(DateTime.MinValue, new TourManager().LoadAll().Wait().Single().UpdatedDate);
            Assert.Contains("Ajoutez une photo", Text);
        }

        [Fact]
        public void AVoiceNoteIsRecordedPlayedAndSavedWithTheSurvey()
        {
            StartAtHome(Gps);
            Grant("Microphone");
            OpenForm();
            Tap("Enregistrer");
            WaitFor("[00:02]");
            // Tapping the element that shows the running time ends the recording, and play_record
            // appears afterwards.
            Tap("00:0");
            WaitFor("play_record");
            Tap("play_record");
            Assert.Contains("stop_record", WaitFor("00:01"));
            WaitFor("play_record");
            // Played to its end: one tap plays it again.
            Tap("play_record");
            // The counter is back at 0, so the replay starts from the beginning.
            Assert.Contains("<stop_record>  0/", WaitFor("stop_record"));
            Assert.Contains("stop_record", WaitFor("00:01"));
            WaitFor("play_record");
            Tap("TERMINER");
            WaitFor("CONTINUER LA VISITE");
            var record = FileUtils.GetRecordPath(Surveys().Single().AudioFileName);
            // The saved note must exceed 2 × 32000 = 64000 bytes.
            Assert.True(new FileInfo(record).Length > 2 * 32000);
        }

        [Fact]
        public void WorkListTicksOnBothLevelsAreSavedWithTheSurvey()
        {
            StartAtHome(Gps);
            OpenForm(SeedWorkList());
            Tap("Ajoutez des items à votre relevé");
            WaitFor("Fenêtre");
            Send("tap " + Number("Fenêtre"));
            // Opens Porte's sub-items so that the second-level Cassée can be ticked.
            Tap("+");
            WaitFor("Cassée");
            Send("tap " + Number("Cassée"));
            WaitFor("[x]");
            Send("back");
            WaitFor("Valeurs métier");
            // At a person's pace: the page saves its ticks without waiting for the writes to end.
            Thread.Sleep(1000);
            Send("back");
            // The form lists the tick with its parent's label before it.
            WaitFor("| Porte / Cassée");
            Tap("TERMINER");
            WaitFor("CONTINUER LA VISITE");
            var ticked = Scout.App.Database.DbConnection.Table<SurveyWorkListEntity>().ToListAsync().Result.Select(v => v.IdElement).OrderBy(i => i);
            // The ids are sorted so the check does not depend on write order; e11 is the child
            // tick and e2 the top-level one.
            Assert.Equal(new[] { "e11", "e2" }, ticked);
        }

        [Fact]
        public void TheRouteIsRecordedWhileTheFormIsOpenAndNotAfter()
        {
            StartAtHome(Gps);
            OpenForm();
            // Keeping the form open for 3.5 s should record between two and five route points.
            Thread.Sleep(3500);
            Tap("TERMINER");
            WaitFor("DÉMARRER LA VISITE");
            Assert.DoesNotContain("(notification)", Text);
            var points = Count<ItineraryEntity>();
            Assert.InRange(points, 2, 5);
            // After the form is closed, another 1.5 s must add no point.
            Thread.Sleep(1500);
            Assert.Equal(points, Count<ItineraryEntity>());
            Assert.Empty(Surveys());
        }

        [Fact]
        public void GoingToTheBackgroundStopsARecording()
        {
            StartAtHome(Gps);
            Grant("Microphone");
            OpenForm();
            Tap("Enregistrer");
            WaitFor("[00:00]");
            // Going to the background stops the recording and keeps its file, the only one in the
            // records folder.
            Send("home");
            WaitFor("play_record");
            Assert.Single(Directory.GetFiles(FileUtils.GetDirPath(FileUtils.GetRecordsDirectory())));
        }

        [Fact]
        public void AnEmptyFormIsRefusedOrClosesWithoutSavingEvenWithAWorkList()
        {
            StartAtHome(Gps);
            OpenForm(SeedWorkList());
            Tap("NOUVEAU");
            Assert.Contains("ou d'un item métier", WaitFor("+-- Donnée manquante"));
            // Dismisses the alert with its first choice; TERMINER on the still empty form then
            // saves nothing.
            Send("1");
            Tap("TERMINER");
            WaitFor("DÉMARRER LA VISITE");
            Assert.Empty(Surveys());
        }

        [Fact]
        public void CancellingDeletesTheCapturedPhotoAndAReplacedOne()
        {
            StartAtHome(Gps, camera: Jpeg.WithGps(Path.Combine(Path.GetTempPath(), "camera.jpg"), new[] { 45d, 30, 0 }, "N", new[] { 4d, 15, 0 }, "E", 120, 180));
            Grant("Camera", "StorageWrite");
            OpenForm();
            Tap("Ajoutez une photo");
            WaitFor("photo_green");
            Tap("photo_green");
            // Tapping the captured photo offers a retake through a dialog with an empty title.
            Answer("", "Prendre une photo");
            Thread.Sleep(500);
            var images = FileUtils.GetDirPath(FileUtils.GetImagesDirectory());
            // One image remains after the retake, so the first capture was removed.
            Assert.Single(Directory.GetFiles(images));
            Send("back");
            Answer("Annuler ce relevé ?", "Oui");
            WaitFor("DÉMARRER LA VISITE");
            Assert.Empty(Directory.GetFiles(images));
            Assert.Empty(Surveys());
        }

        [Fact]
        public void WithLocationOffTheFormDoesNotOpenAndTheSettingsDo()
        {
            // No fix is given, so SCOUT_GPS is null and the status is DISABLED, as RuleTests
            // shows.
            StartAtHome();
            new TourManager().CreateTour("Anne", "Nord").Wait();
            OpenVisit("Nord");
            Tap("DÉMARRER LA VISITE");
            Answer("GPS désactivé", "Paramètres");
            Assert.Contains("[Android] opens android.settings.LOCATION_SOURCE_SETTINGS", WaitFor("DÉMARRER LA VISITE"));
        }

        [Fact]
        public void ARefusedCameraPermissionGivesItsAlert()
        {
            // A fresh temporary file serves as the camera source. Camera permission is left
            // ungranted so that its prompt appears.
            StartAtHome(Gps, camera: Path.GetTempFileName());
            Grant("StorageWrite");
            OpenForm();
            Tap("Ajoutez une photo");
            Answer("Autoriser Scout à prendre des photos", "Refuser");
            Answer("Permission requise", "Plus tard");
            Assert.DoesNotContain("[camera]", WaitFor("Nouveau relevé"));
            var images = Path.Combine(StandIn.Phone.Files, "Images");
            // The images folder may not exist yet, so either no folder or an empty one passes.
            Assert.False(Directory.Exists(images) && Directory.EnumerateFiles(images).Any());
        }

        [Fact]
        public void ARefusedPermissionSentToTheSettingsStartsNoRecordingCameraOrGallery()
        {
            StartAtHome(Gps, camera: Path.GetTempFileName());
            Grant("StorageWrite");
            OpenForm();
            // Microphone, camera and gallery are each refused in turn and sent to the settings.
            // The pauses give any capture that started time to show on screen.
            Tap("Enregistrer");
            Answer("Autoriser Scout à enregistrer des contenus audio", "Refuser");
            Answer("Permission requise", "Paramètres");
            Thread.Sleep(500);
            Assert.Contains("[Enregistrer]", Text);
            Assert.Empty(Directory.GetFiles(FileUtils.GetDirPath(FileUtils.GetRecordsDirectory())));
            Tap("Ajoutez une photo");
            Answer("Autoriser Scout à prendre des photos", "Refuser");
            Answer("Permission requise", "Paramètres");
            Thread.Sleep(500);
            Assert.DoesNotContain("[camera]", Text);
            // tap2 on the photo element leads to the gallery permission prompt instead of the
            // camera.
            Send("tap2 " + Number("Ajoutez une photo"));
            Answer("Autoriser Scout à accéder aux photos de votre appareil", "Refuser");
            Answer("Permission requise", "Paramètres");
            Thread.Sleep(500);
            Assert.DoesNotContain("Galerie", Text);
        }
    }
}
