/*
 * Checks visit creation, ordering and deletion through the screen. The creation tests fill the
 * operator and object fields behind the home page's plus button. The deletion test seeds a visit
 * through the managers with a survey, media files, a work-list value and a route point. It then
 * deletes the visit from its page and checks that the tables and files are gone.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class VisitTests
    {
        [Fact]
        public void VisitsAreCreatedWithTheOperatorRememberedOpenedAndListedNewestFirst()
        {
            StartAtHome();
            WaitFor("Vous n'avez pas encore de visite");
            Tap("floating_button_plus");
            // The _ and ; characters are stripped as they are typed, which leaves AnneB and a
            // warning that they are forbidden.
            Type("Nom de l'utilisateur", "Anne_B;");
            Assert.Contains("[AnneB]", WaitFor("sont interdits"));
            Type("Objet de la visite", "Nord");
            Tap("VALIDER");
            var tour = WaitFor("DÉMARRER LA VISITE");
            Assert.Contains("== Nord ==", tour);
            Assert.Contains("AnneB", tour);
            Assert.Contains("Aucune liste métier associée", tour);
            Assert.Contains("[Exporter la visite]", tour);

            Send("back");
            Tap("floating_button_plus");
            // The second form comes prefilled with the last operator.
            WaitFor("[AnneB]");
            Type("Objet de la visite", "Sud");
            Tap("VALIDER");
            WaitFor("== Sud ==");
            Send("back");
            var home = WaitFor(": Sud");
            // Sud, created last, must appear above Nord on the home list.
            Assert.True(home.IndexOf(": Sud") < home.IndexOf(": Nord"), home);
            Send("tap " + Number("Nord"));
            WaitFor("== Nord ==");
            WaitFor("Créée le");
        }

        [Fact]
        public void AVisitNeedsAnOperator()
        {
            StartAtHome();
            Tap("floating_button_plus");
            Type("Objet de la visite", "Nord");
            Tap("VALIDER");
            // Without an operator the form is refused and no tour row is written.
            Answer("Création impossible", "Ok");
            Assert.Equal(0, Count<TourEntity>());
        }

        [Fact]
        public void DeletingAVisitRemovesItsSurveysMediaAndRoute()
        {
            StartAtHome();
            var tours = new TourManager();
            var tourId = tours.CreateTour("Anne", "Nord").Wait();
            // Short text files are written at the photo and record paths the survey names, so
            // their removal can be checked on disk.
            var photo = FileUtils.GetPhotoPath("p.jpg");
            var record = FileUtils.GetRecordPath("r.wav");
            File.WriteAllText(photo, "jpeg");
            File.WriteAllText(record, "wav");
            // The survey names both files and carries one work-list value, so each table the
            // deletion must clear has content.
            new SurveyManager().CreateSurvey(tourId, 1, "p.jpg", "note", "r.wav", null, null,
                new System.Collections.Generic.List<ValueElementWorkListEntity> { new ValueElementWorkListEntity { IdElement = "e1", Value = "True" } }).Wait();
            new ItineraryManager().CreateItinerary("i1", tourId, DateTime.Now, new Plugin.Geolocator.Abstractions.Position { Latitude = 48, Longitude = 2 }).Wait();
            var tour = tours.LoadTour(tourId).Wait();
            tours.SaveTour(tour).Wait();
            OpenVisit("Nord");
            Tap("Supprimer");
            Answer("Supprimer la visite ?", "Valider");
            WaitFor("Vous n'avez pas encore de visite");
            Assert.Equal(0, Count<TourEntity>());
            Assert.Equal(0, Count<SurveyEntity>());
            Assert.Equal(0, Count<SurveyWorkListEntity>());
            Assert.Equal(0, Count<ItineraryEntity>());
            Assert.False(File.Exists(photo));
            Assert.False(File.Exists(record));
        }
    }
}
