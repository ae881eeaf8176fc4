/*
 * Runs the home screen that lists saved tours and gates tour creation and opening on location
 * permission. Each time the page appears, it shows the location-data notice once per page
 * instance, then checks the always-on location permission and requests it if needed. Once
 * permission is held, it polls the GPS status every second into gpsStateView, and separately
 * reloads the tour list. Tapping a tour or the new-tour button re-checks permission through
 * LocationManager before pushing TourPage or TourFormPage; otherwise it sends the user to the
 * system settings. All Rx subscriptions are added to the shared disposables collection.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Scout.Core.Compass;
using Scout.Core.Firebase;
using Scout.Core.Location;
using Scout.Logic.Tour;
using Scout.Ui.Settings;
using Scout.Ui.Tour;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Ui.Home
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : BasePage
    {
        /// <summary>
        /// Per-instance flag: the notice is shown again only for a new HomePage, not on later
        /// appearances of this one. It is set after the alert's await completes.
        /// </summary>
        bool _isMsgInfosGeolocalisationDejaAffiche;
        private readonly TourManager tourManager = new TourManager();
        private static string TitreInfosGeolocalisation => "Infos géolocalisation";
        private static readonly string MessageInfosGeolocalisation =
"SCOUT collecte les données de localisation pour activer l'enregistrement de l'itinéraire même lorsque l'application est inutilisée.\r\n\r\nL'enregistrement de la position débute lorsqu'une visite est démarrée ou continuée.Il s'arrête lorsque la visite est terminée.\r\n\r\nLes données de position collectées sont enregistrées dans la visite SCOUT, sur l'appareil utilisé.\r\nElles ne font pas l'objet d'une transmission indépendante.\r\n";
        public HomePage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = "Liste des visites";
            // The compass view is visible exactly when the platform helper reports the feature as
            // not supported.
            compass.IsVisible = !DependencyService.Get<ICompassHelper>().IsFeatureSupported();
            tiSettings.Clicked += OnToolbarSettingsClicked;
            btnNewTour.Clicked += OnNewTourClicked;
            listView.ItemSelected += OnTourSelected;
            btnInfosGPS.Clicked += BtnInfosGPS_Clicked;
        }

        private async void BtnInfosGPS_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert(TitreInfosGeolocalisation, MessageInfosGeolocalisation, "Ok");
        }

        private void OnToolbarSettingsClicked(object sender, EventArgs e)
        {         
            Navigation.PushAsync(new SettingsPage());
        }

        // Functions whose execution will be reloaded each time the screen is opened

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // RefreshGpsStatus is async void, so LoadData starts at once without waiting for the
            // notice, the permission prompt or the polling setup.
            RefreshGpsStatus();

            LoadData();
        }

        private async void RefreshGpsStatus()
        {
            // The notice must be dismissed before the permission check below runs.
            if (!_isMsgInfosGeolocalisationDejaAffiche)
            {
                await DisplayAlert(TitreInfosGeolocalisation, MessageInfosGeolocalisation, "Ok");
                _isMsgInfosGeolocalisationDejaAffiche = true;
            }

            // The permission is requested only when the check does not return Granted. A refusal
            // of the request shows an alert, opens the settings, and returns before polling
            // starts, so gpsStateView is not updated.
            var locationAlwaysPermissions = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (locationAlwaysPermissions != PermissionStatus.Granted)
            {
                var locationAlwaysRequest = await Permissions.RequestAsync<Permissions.LocationAlways>();
                if (locationAlwaysRequest != PermissionStatus.Granted)
                {
                    await DisplayAlert("Partage de la position non activé",
                        "Vous devez accepter le partage de votre position pour créer une visite. Rendez-vous dans les paramètres de votre téléphone.",
                        "Paramètres");
                    AppInfo.ShowSettingsUI();
                    return;
                }
            }

            // Every second, GetGpsStatus is called, and SelectMany flattens each returned status
            // into one stream that is applied on the main thread. Each appearance starts another
            // such timer, which lives until disposables is disposed. An error ends the stream, so
            // polling then stops.
            Observable.Interval(TimeSpan.FromSeconds(1))
                .SelectMany(t => LocationManager.Instance.GetGpsStatus())
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)

                .Subscribe(gpsStatus => { gpsStateView.Update(gpsStatus); },
                    throwable => { Console.WriteLine($"Error on retrieving gps status"); })
                .DisposeWith(disposables);
        }

        private void LoadData()
        {
            // The loader is hidden on both result paths. An empty list shows emptyView instead of
            // the list, and a non-empty list becomes the ItemsSource. On error, the visibility
            // flags are left as they were.
            tourManager.LoadAll()
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(tours =>
                    {
                        if (tours.Count == 0)
                        {
                            loader.IsVisible = false;
                            emptyView.IsVisible = true;
                            listView.IsVisible = false;
                        }
                        else
                        {
                            listView.ItemsSource = tours;
                            loader.IsVisible = false;
                            emptyView.IsVisible = false;
                            listView.IsVisible = true;  
                        }
                    },
                    throwable =>
                    {
                        // The error is reported to crash tracking, then its message is shown. The
                        // alert is not awaited.
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    }).DisposeWith(disposables);
        }

        private void OnTourSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // A null selection is ignored. Resetting SelectedItem below raises this handler again
            // with null, and the reset lets the same tour be tapped twice in a row.
            if (!(e.SelectedItem is TourEntity tour))
                return;
            listView.SelectedItem = null;

            OpenTour(tour.Id);
        }

        private void OnNewTourClicked(object sender, EventArgs e)
        {
            // Both scheduling calls target the main thread, so the navigation and the alerts
            // inside the async callback run on the UI thread.
            LocationManager.Instance.IsLocationPermissionGranted()
                .SubscribeOn(RxApp.MainThreadScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async granted =>
                    {
                        if (granted)
                        {
                            await Navigation.PushAsync(new TourFormPage());
                        }
                        else
                        {
                            await DisplayAlert("Partage de la position non activé",
                                "Vous devez accepter le partage de votre position pour créer une visite. Rendez-vous dans les paramètres de votre téléphone.",
                                "Paramètres");
                            AppInfo.ShowSettingsUI();
                        }
                    },
                    throwable =>
                    {
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    }).DisposeWith(disposables);
        }

        /// <summary>
        /// Same flow as OnNewTourClicked, but with a different message. When permission is granted,
        /// it opens the existing tour by its id.
        /// </summary>
        private void OpenTour(string tourId)
        {      
            LocationManager.Instance.IsLocationPermissionGranted()
                .SubscribeOn(RxApp.MainThreadScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async granted =>
                    {
                        if (granted)
                        {
                            await Navigation.PushAsync(new TourPage(tourId));
                        }
                        else
                        {
                            await DisplayAlert("Permission requise",
                                "L'application a besoin de votre position pour démarrer une visite. Vous allez être redirigé vers les paramètres de l'application.",
                                "Paramètres");
                            AppInfo.ShowSettingsUI();
                        }
                    },
                    throwable =>
                    {
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    }).DisposeWith(disposables);
        }
    }
}
