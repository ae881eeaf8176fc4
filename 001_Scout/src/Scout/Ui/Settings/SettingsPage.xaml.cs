/*
 * Shows and edits the stored photo resolution and quality settings, and opens the about and work
 * list pages. The constructor attaches a tap handler to each container and then calls LoadUI. Each
 * picker handler writes the chosen value to PreferencesManager and then calls LoadUI again, so the
 * labels always show the stored preference rather than the text that was tapped.
 */
using System;
using Plugin.Media.Abstractions;
using Scout.Core;
using Scout.Core.Extension;
using Scout.Core.Prefs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Scout.Ui.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// These strings serve both as action sheet buttons and as switch case labels, so a choice
        /// is saved only when the returned text matches exactly.
        /// </summary>
        const string HIGH_RESOLUTION = "Haute";
        const string MEDIUM_RESOLUTION = "Moyenne";
        const string LOW_RESOLUTION = "Basse";

        /// <summary>
        /// Each label maps to the integer percent that is stored, which LoadUI formats back as the
        /// same text.
        /// </summary>
        const string QUALITY_100 = "100%";
        const string QUALITY_90 = "90%";
        const string QUALITY_80 = "80%";

        public SettingsPage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = "Paramètres";
            version.Text = "Version " + AppInfo.VersionString;
            if (Device.RuntimePlatform == Device.iOS)
            {
	            // Only iOS appends the build string in parentheses after the version.
	            version.Text += " (" + AppInfo.BuildString + ")";
            }

            resolutionContainer.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnResolutionClicked())
            });

            qualityContainer.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnQualityClicked())
            });

            aboutContainer.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnAboutClicked())
            });

	        workListContainer.GestureRecognizers.Add(new TapGestureRecognizer()
	        {
		        Command = new Command(() => OnWorkListClicked())
	        });

            LoadUI();
        }

        void LoadUI()
        {
            qualityLabel.Text = $"{PreferencesManager.PhotoQuality}%";

            // The resolution is stored as an int and converted back to PhotoSize; any other value
            // leaves the label text as it was.
            switch (PreferencesManager.PhotoResolution.ToEnum<PhotoSize>())
            {
                case PhotoSize.Full:
                    resolutionLabel.Text = HIGH_RESOLUTION;
                    break;
                case PhotoSize.Large:
                    resolutionLabel.Text = MEDIUM_RESOLUTION;
                    break;
                case PhotoSize.Medium:
                    resolutionLabel.Text = LOW_RESOLUTION;
                    break;
            }
        }

        async void OnResolutionClicked()
        {
            // Cancelling returns "Annuler", and dismissing may return null; neither matches a
            // case, so the preference is kept.
            var action = await DisplayActionSheet("Résolution des photos :", "Annuler", default, HIGH_RESOLUTION, MEDIUM_RESOLUTION, LOW_RESOLUTION);

            switch (action)
            {
                case HIGH_RESOLUTION:
                    // The mapping is shifted one step: "Moyenne" stores Large and "Basse" stores
                    // Medium, and LoadUI must mirror this.
                    PreferencesManager.PhotoResolution = (int)PhotoSize.Full;
                    break;
                case MEDIUM_RESOLUTION:
                    PreferencesManager.PhotoResolution = (int)PhotoSize.Large;
                    break;
                case LOW_RESOLUTION:
                    PreferencesManager.PhotoResolution = (int)PhotoSize.Medium;
                    break;
            }

            LoadUI();
        }

        async void OnQualityClicked()
        {
            var action = await DisplayActionSheet("Qualité photo :", "Annuler", default, QUALITY_100, QUALITY_90, QUALITY_80);

            switch (action)
            {
                case QUALITY_100:
                    PreferencesManager.PhotoQuality = 100;
                    break;
                case QUALITY_90:
                    PreferencesManager.PhotoQuality = 90;
                    break;
                case QUALITY_80:
                    PreferencesManager.PhotoQuality = 80;
                    break;
            }

            LoadUI();
        }

        async void OnAboutClicked()
        {
            await Navigation.PushAsync(new AboutPage(false));
        }

	    async void OnWorkListClicked()
	    {
		    // Pushed onto the navigation stack, so going back returns to this page.
		    await Navigation.PushAsync(new Scout.Ui.WorkList.WorkListPage());
	    }
    }
}
