/*
 * Shows an about screen with two tappable links, one to a web site and one to a mail composer.
 * Each link first asks the launcher whether the link can be opened, and shows an alert titled with
 * the app name when it can't. An optional skip button replaces the app's root with a navigation
 * stack on the home page.
 */
using Scout.Ui.Home;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Ui.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        private static readonly Uri MAIL_TO = new Uri("mailto:contact@fieldapp.example");
        private static readonly Uri WEB_SITE = new Uri("https://www.fieldapp.example/app");

        public AboutPage(bool showSkipButton = false)
        {
            InitializeComponent();

            Title = "À propos";

            // Each tap runs the async handler through a command, so the launcher check and any
            // alert finish after the tap returns.
            btnWebSite.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await OnWebSiteClicked())
            });

            btnContact.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await OnContactClicked())
            });

            // The button stays hidden unless the caller passes true, but its handler is attached
            // either way.
            btnSkip.IsVisible = showSkipButton;
            btnSkip.Clicked += OnSkipClicked;
        }

        private async Task OnWebSiteClicked()
        {
            if (await Launcher.CanOpenAsync(WEB_SITE))
            {
                await Launcher.OpenAsync(WEB_SITE);
            }
            else
            {
                await DisplayAlert(AppInfo.Name, "Aucun navigateur trouvé, merci d'en installer une et de réessayer", "Ok");
            }
        }

        private async Task OnContactClicked()
        {
            if (await Launcher.CanOpenAsync(MAIL_TO))
            {
                await Launcher.OpenAsync(MAIL_TO);
            }
            else
            {
                await DisplayAlert(AppInfo.Name, "Aucune application mail trouvée, merci d'en installer une et de réessayer", "Ok");
            }
        }

        private void OnSkipClicked(object sender, EventArgs e)
        {
            // Assigning MainPage replaces the whole root, including any stack holding this page,
            // instead of pushing onto it.
            App.Current.MainPage = new NavigationPage(new HomePage())
            {
                BarBackgroundColor = Color.White
            };
        }
    }
}
