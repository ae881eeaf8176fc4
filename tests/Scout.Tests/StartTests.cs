/*
 * Follows a first start on a wiped device through About, the geolocation notice and the location
 * prompt to the empty visit list. A second start without wiping lands on the list with no PASSER
 * button.
 */
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsAboutThenHomeAndLaterStartsGoHome()
        {
            Wipe();
            Start();
            WaitFor("== À propos ==");
            Tap("PASSER");
            Answer("Infos géolocalisation", "Ok");
            Answer("Autoriser Scout à accéder à la position", "Autoriser");
            var home = WaitFor("Vous n'avez pas encore de visite enregistrée.");
            Assert.Contains("== Liste des visites ==", home);

            Start();
            Assert.Contains("== Liste des visites ==", WaitFor("+-- Infos géolocalisation"));
            Assert.DoesNotContain("PASSER", Text);
        }
    }
}
