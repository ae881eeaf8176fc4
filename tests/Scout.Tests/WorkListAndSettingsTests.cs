/*
 * Covers the work-list settings pages and the photo settings. Work lists are imported by writing
 * JSON to a temporary file and answering the file chooser with its path. The tests check the
 * detail page, the refusal of repeated or malformed imports, and deletion, against the database
 * counts. The last test sets photo resolution and quality and checks that they persist and show
 * again.
 */
using System.IO;
using Scout.Core.Prefs;
using Scout.Logic.WorkList;
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class WorkListAndSettingsTests
    {
        /// <summary>
        /// A list with id wl-1: Porte has two sub-elements, Cassée and Rayée, which the detail page
        /// joins as "Cassée - Rayée", and Fenêtre has none.
        /// </summary>
        const string WorkList = @"{""Id"":""wl-1"",""Auteur"":""Anne"",""NomListe"":""Bâtiment"",""DateCreation"":""2024-03-05T10:00:00"",""Description"":""Contrôle des portes"",
            ""ListeElementWorkList"":[{""Id"":""e1"",""Label"":""Porte"",""Type"":1,""Position"":1,""ListeSousElements"":[
                {""Id"":""e11"",""Label"":""Cassée"",""Type"":2,""Position"":1},{""Id"":""e12"",""Label"":""Rayée"",""Type"":2,""Position"":2}]},
              {""Id"":""e2"",""Label"":""Fenêtre"",""Type"":2,""Position"":2,""ListeSousElements"":[]}]}";

        static void OpenWorkLists()
        {
            StartAtHome();
            Tap("Paramètres");
            Tap("Listes métier");
            WaitFor("Vous n'avez pas encore de liste métier");
        }

        /// <summary>
        /// The chooser dialog takes the file path as the whole command.
        /// </summary>
        static void Import(string json)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, json);
            Tap("floating_button_plus");
            WaitFor("+-- Choisir un fichier");
            Send(file);
        }

        [Fact]
        public void AnImportedListIsListedDetailedRefusedTwiceAndDeleted()
        {
            OpenWorkLists();
            Import(WorkList);
            Send("tap " + Number("Bâtiment"));
            var details = WaitFor("Cassée - Rayée");
            Assert.Contains("Anne", details);
            Assert.Contains("Contrôle des portes", details);
            Assert.Contains("Fenêtre", details);
            Send("back");
            Import(WorkList);
            // Importing the same list a second time gives an error and keeps the single row.
            Answer("Erreur", "OK");
            Assert.Equal(1, Count<WorkListEntity>());
            Send("tap " + Number("Bâtiment"));
            WaitFor("Cassée - Rayée");
            Tap("Supprimer");
            Answer("Supprimer la liste ?", "Valider");
            WaitFor("Vous n'avez pas encore de liste métier");
            Assert.Equal(0, Count<WorkListEntity>());
            Assert.Equal(0, Count<ElementWorkListEntity>());
        }

        [Fact]
        public void AFileThatIsNotANewWorkListGivesTheErrorAlert()
        {
            OpenWorkLists();
            // Truncated JSON, an empty file and a list reusing id wl-1 under another name all give
            // the Scout alert and add no row.
            Import(@"{""NomListe"": ");
            Answer("Scout", "Ok");
            Assert.Equal(0, Count<WorkListEntity>());
            Import(WorkList);
            WaitFor("Bâtiment");
            Import("");
            Answer("Scout", "Ok");
            Import(WorkList.Replace("Bâtiment", "Bâtiment 2"));
            Answer("Scout", "Ok");
            Assert.Equal(1, Count<WorkListEntity>());
        }

        [Fact]
        public void PhotoResolutionAndQualityAreStoredAndShownAgainAndCancelKeepsThem()
        {
            StartAtHome();
            Tap("Paramètres");
            // The version comes from the VersionTracking value that StartAtHome stores; Moyenne is
            // the resolution shown before any change.
            Assert.Contains("Version 1.0", WaitFor("Moyenne"));
            Tap("Résolution des photos");
            Answer("Résolution des photos :", "Haute");
            Tap("Qualité photo");
            Answer("Qualité photo :", "90%");
            Tap("Qualité photo");
            // Annuler leaves the 90% choice in place.
            Answer("Qualité photo :", "Annuler");
            Send("back");
            Tap("Paramètres");
            WaitFor("Haute");
            WaitFor("90%");
            // The Haute choice is stored as resolution 3.
            Assert.Equal((3, 90), (PreferencesManager.PhotoResolution, PreferencesManager.PhotoQuality));

            Tap("À propos");
            // Reached from settings, the About page has no PASSER button, unlike on a first start.
            Assert.DoesNotContain("PASSER", WaitFor("contact@fieldapp.example"));
            Tap("contact@fieldapp.example");
            // Tapping the contact address opens it as a mailto link.
            WaitFor("[Android] opens mailto:contact@fieldapp.example");
        }
    }
}
