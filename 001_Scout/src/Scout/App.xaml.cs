using Xamarin.Essentials;
using Xamarin.Forms;

using Scout.Core.Database;
using Scout.Ui.Settings;
using Scout.Ui.Home;
using Scout.Core.Bus;

namespace Scout
{
    public partial class App : Application
    {
        // Create the "global" database object of the App, only create it once
        // and serve it when requested!
        private static ScoutDatabase database;
        /// <summary>
        /// Created on first access and kept for the app's lifetime, so every caller shares one
        /// database instance.
        /// </summary>
        public static ScoutDatabase Database
        {
            get
            {
                if (database == null)
                {
                    database = new ScoutDatabase();
                }
                return database;
            }
        }

        /// <summary>
        /// The first time, that the app is started, show the About page,
        /// otherwise show the HomePage.
        /// </summary>
        public App()
        {
            InitializeComponent();

            // Must run before IsFirstLaunchEver is read, since this call loads and records the
            // launch history that property reports on.
            VersionTracking.Track();

            if (VersionTracking.IsFirstLaunchEver)
            {
                // When app is launched for the first time, show the about page.
                MainPage = new AboutPage(true);
            }
            else
            {
                // App was launched before, go to see the HomePage
                MainPage = new NavigationPage(new HomePage())
                {
                    BarBackgroundColor = Color.White
                };

            }
        }

        protected override void OnResume()
        {
        }

        protected override void OnStart()
        {
        }

        /// <summary>
        /// Subscribers get this only if they subscribe with the same message type and the exact
        /// "StopAudioMessage" string.
        /// </summary>
        protected override void OnSleep()
        {
            // When user exit's app, then we need to stop all audio recordings and playbacks.
            MessagingCenter.Send(new StopAudioMessage(), "StopAudioMessage");
        }
    }
}
