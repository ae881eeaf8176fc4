/*
 * Shows one visit and lets the user delete it, export or share its archive, and start or continue
 * a survey. The constructor stores the visit id, and every appearance reloads the entity into a
 * field that the other handlers read. Each data call is an observable that runs on the task pool,
 * is observed on the main thread, and is added to the shared disposables container. A new survey
 * first clears the worklist values, then waits up to three seconds for a GPS fix and opens the
 * survey form as a modal. The form's Dismiss callback reloads the visit so the labels stay
 * current.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Scout.Core.Export;
using Scout.Core.File;
using Scout.Core.Firebase;
using Scout.Core.Location;
using Scout.Core.Settings;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Scout.Ui.Survey;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Scout.Ui.Tour
{
    public partial class TourPage
    {
        /// <summary>
        /// Set once by the constructor and reused by OnAppearing and by every Dismiss callback, so
        /// each reload fetches the same visit.
        /// </summary>
        private readonly string tourId;
        /// <summary>
        /// Each page creates its own managers, so they live as long as the page.
        /// </summary>
        private readonly TourManager tourManager  = new TourManager();
        private readonly ExportManager exportManager = new ExportManager();
        private readonly WorkListManager _workListManager = new WorkListManager();

        /// <summary>
        /// Null until the first LoadTour emission arrives; share and export do nothing until then,
        /// while the other handlers assume the load has finished before they run.
        /// </summary>
        private TourEntity tour;
        private bool _dejaAffiche;

        /// <summary>
        /// Handlers are attached here rather than in OnAppearing, so returning to the page does not
        /// subscribe them a second time.
        /// </summary>
        public TourPage(string tourId)
        {
            InitializeComponent();

            _dejaAffiche = false;
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            tiDelete.Clicked += OnToolbarDeleteClicked;

            btnExport.Clicked += OnExportClicked;
            btnShare.Clicked += OnShareClicked;

            btnNewSurvey.Clicked += OnNewSurveyClicked;

            this.tourId = tourId;
        }

        /// <summary>
        /// The visit is reloaded on every appearance, so changes made on other pages show up when
        /// the user comes back.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The export button only becomes visible on Android, and the storage permission flow
            // in ShareOrExport is also Android-only.
            if(Device.RuntimePlatform == Device.Android) btnExport.IsVisible = true;

            LoadTour(tourId);
        }

        /// <summary>
        /// The delete runs only after the user confirms in the dialog. Success leaves the page.
        /// Failure is reported and shown, and the user stays on the page.
        /// </summary>
        private async void OnToolbarDeleteClicked(object sender, EventArgs e)
        {
            bool validate = await DisplayAlert("Supprimer la visite ?",
                                               "Voulez-vous vraiment supprimer cette visite ? Tous les relevés associés seront également supprimés.",
                                               "Valider", "Annuler");

            if(validate)
            {
                tourManager.DeleteTour(tour.Id)
                           .SubscribeOn(RxApp.TaskpoolScheduler)
                           .ObserveOn(RxApp.MainThreadScheduler)
                           .Subscribe(async rowId =>
                                      {
                                          // Popping only after the delete has emitted keeps the
                                          // previous page from showing the visit before it is
                                          // gone.
                                          await Navigation.PopAsync();
                                      },
                                      throwable =>
                                      {
                                          DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                                          DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                                      })
                           .DisposeWith(disposables);
            }
        }

        private void OnShareClicked(object sender, EventArgs e)
        {
            ShareOrExport(false);
        }

        private void OnExportClicked(object sender, EventArgs e)
        {
            ShareOrExport(true);
        }

        /// <summary>
        /// Share and export use the same archive step and differ only in what happens after it.
        /// With onlyExport true a message names the Download folder. With false the archive is
        /// handed to the system share sheet.
        /// </summary>
        private async void ShareOrExport(bool onlyExport)
        {
            // Protects against a click that arrives before the first LoadTour emission.
            if(tour == null) return;

            // A visit whose update date is still DateTime.MinValue has no survey, and the messages
            // say such a visit cannot be exported or shared, so the flow stops here.
            if(tour.UpdatedDate == DateTime.MinValue)
            {
                if(onlyExport) await DisplayAlert("Donnée manquante", "Impossible d'exporter une visite sans relevé.", "Ok");
                else await DisplayAlert("Donnée manquante", "Impossible de partager une visite sans relevé.", "Ok");
                return;
            }

            // Storage write permission is checked first and only requested if it is missing, so
            // users who already granted it see no prompt.
            if(Device.RuntimePlatform == Device.Android)
            {
                PermissionStatus writeStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

                if(writeStatus != PermissionStatus.Granted)
                {
                    // If the request is also refused, the user can open the app settings or
                    // postpone.
                    writeStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();

                    if(writeStatus != PermissionStatus.Granted)
                    {
                        bool status = await DisplayAlert("Permission requise",
                                                         "L'application a besoin d'accéder aux fichiers de votre téléphone pour exporter une visite.",
                                                         "Paramètres",
                                                         "Plus tard");

                        // Choosing settings opens the settings screen and ends the flow, since the
                        // permission is still missing.
                        if(status)
                            AppInfo.ShowSettingsUI();
                        return;
                    }
                }
            }

            // Hides the share and export buttons behind the loader, which blocks a second archive
            // while one is running.
            SetExporting(true);

            // Finally restores the buttons whether the archive succeeds or fails. Failures are
            // reported to crash tracking and shown in a dialog.
            exportManager.ArchiveTour(tour.Id, onlyExport)
                         .SubscribeOn(RxApp.TaskpoolScheduler)
                         .ObserveOn(RxApp.MainThreadScheduler)
                         .Finally(() => SetExporting(false))
                         .Subscribe(async archiveName =>
                                    {
                                        if(onlyExport)
                                        {
                                            await DisplayAlert("Export réussi", "La visite a été exportée dans le répertoire \"Download\".", "Ok");
                                        }
                                        else
                                        {
                                            // The archive name emitted by ArchiveTour is turned
                                            // into a full path by FileUtils. The title carries the
                                            // current date, for example 05/03/24.
                                            ShareFileRequest shareFileRequest = new ShareFileRequest
                                            {
                                                Title = $"Fichiers visite SCOUT - Exporté le {DateTime.Now:dd/MM/yy}",
                                                File = new ShareFile(FileUtils.GetArchivePath(archiveName))
                                            };

                                            await Share.RequestAsync(shareFileRequest);
                                        }
                                    },
                                    throwable =>
                                    {
                                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                                    })
                         .DisposeWith(disposables);
        }

        /// <summary>
        /// Toggles the buttons and the loader as opposites, so exactly one of them is visible.
        /// </summary>
        private void SetExporting(bool isExporting)
        {
            grilleBoutonsShareExport.IsVisible = !isExporting;
            loader.IsVisible = isExporting;
        }

        /// <summary>
        /// While locating, the survey button shows a progress text and ignores taps, which stops a
        /// second location request.
        /// </summary>
        private void SetLocating(bool isLocating)
        {
            if(isLocating)
            {
                btnNewSurvey.Text = "Localisation...";
                btnNewSurvey.InputTransparent = true;
            }
            else
            {
                // Rather than storing the old button text, the normal state is restored by
                // re-running PrepareUI, which picks the start or continue label from the visit's
                // update date. PrepareUI also reloads the worklist name.
                PrepareUI(tour);
                btnNewSurvey.InputTransparent = false;
            }
        }

        private async void OnNewSurveyClicked(object sender, EventArgs e)
        {
            // When GPS is off, no survey is started. Android opens the location settings once the
            // alert closes, while iOS only shows the alert.
            bool isGpsEnabled = await LocationManager.Instance.IsGpsEnabled();
            if(!isGpsEnabled)
            {
                switch(Device.RuntimePlatform)
                {
                    case Device.Android:
                        await DisplayAlert("GPS désactivé", "Vous devez activer le GPS de votre téléphone. Rendez-vous dans les paramètres de votre téléphone.", "Paramètres");
                        DependencyService.Get<ISettingsHelper>().OpenLocationSettings();
                        break;

                    case Device.iOS:
                        await DisplayAlert("GPS désactivé", "Vous devez activer le GPS de votre téléphone. Rendez-vous dans les paramètres de votre téléphone.", "J'ai compris");

                        break;
                }
            }
            else
            {
                // Puts the button into its locating state before any awaited work, so taps during
                // the worklist clear are ignored too.
                SetLocating(true);

                // The worklist values are cleared and awaited before the location request starts.
                // The returned value is discarded.
                _ = await _workListManager.DeleteAllValueElementWorkList();

                // If GetLocation emits nothing within three seconds, Timeout ends it with a
                // TimeoutException, which the error handler below treats as "no location". Finally
                // then restores the button.
                LocationManager.Instance.GetLocation()
                               .Timeout(TimeSpan.FromSeconds(3))
                               .SubscribeOn(RxApp.TaskpoolScheduler)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .Finally(() => SetLocating(false))
                               .Subscribe(async location =>
                                          {
                                              // The form receives the visit id and the fix.
                                              // Dismiss reloads the visit, so a new survey changes
                                              // the update date and the button label.
                                              await Navigation.PushModalAsync(new SurveyFormPage(tour.Id, location)
                                              {
                                                  Dismiss = () => LoadTour(tourId)
                                              });
                                          },
                                          async throwable =>
                                          {
                                              // A timeout still opens the form, with a null
                                              // location. Any other error is tracked and shown,
                                              // and no form opens.
                                              if(throwable is TimeoutException)
                                              {
                                                  await Navigation.PushModalAsync(new SurveyFormPage(tour.Id, null)
                                                  {
                                                      Dismiss = () => LoadTour(tourId)
                                                  });
                                              }
                                              else
                                              {
                                                  DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                                                  await DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                                              }
                                          })
                               .DisposeWith(disposables);
            }
        }

        /// <summary>
        /// Each call adds a new subscription to the disposables, and every emission replaces the
        /// cached visit and redraws the page.
        /// </summary>
        private void LoadTour(string tourId)
        {
            tourManager.LoadTour(tourId)
                       .SubscribeOn(RxApp.TaskpoolScheduler)
                       .ObserveOn(RxApp.MainThreadScheduler)
                       .Subscribe(tourEntity =>
                                  {
                                      // Assigned before PrepareUI so that the handlers that later
                                      // read tour see the same entity that is displayed.
                                      tour = tourEntity;
                                      PrepareUI(tour);
                                  },
                                  throwable =>
                                  {
                                      DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                                      DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                                  })
                       .DisposeWith(disposables);
        }

        /// <summary>
        /// Fills every label from the given entity. The worklist name arrives asynchronously and is
        /// left unchanged when the worklist loads as null.
        /// </summary>
        private void PrepareUI(TourEntity tourEntity)
        {
            // Falls back to "Visite" when the visit has no name.
            Title = tourEntity.Name ?? "Visite";

            operatorName.Text = tourEntity.Operator;

            // Wl name
            _workListManager.LoadWorkList(tourEntity.WorkListId)
                            .SubscribeOn(RxApp.TaskpoolScheduler)
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Subscribe(workList =>
                                       {
                                           if(workList != null)
                                           {
                                               labelWorkList.Text = workList.Name;
                                           }
                                       })
                            .DisposeWith(disposables);

            // Created date
            createdDate.Text = $"Créée le {tourEntity.CreatedDate}";

            // Updated date
            if(tourEntity.UpdatedDate != DateTime.MinValue)
            {
                // Shows the update date and moves the created date to the bottom with a 5-unit
                // margin. The button then reads "continue" instead of "start".
                updatedDate.Text = $"Dernière modif. {tourEntity.UpdatedDate}";
                updatedDate.IsVisible = true;
                createdDate.VerticalOptions = LayoutOptions.End;
                createdDate.VerticalTextAlignment = TextAlignment.Start;
                createdDate.Margin = new Thickness(0, 0, 0, 5);
                btnNewSurvey.Text = "CONTINUER LA VISITE";
            }
            else
            {
                // Without an update date the created date is centred in its 50-unit row instead of
                // sitting at the bottom with a margin; the branch above puts it back once the visit
                // gets a date.
                createdDate.VerticalOptions = LayoutOptions.Center;
                createdDate.VerticalTextAlignment = TextAlignment.Center;
                createdDate.Margin = new Thickness(0);
                btnNewSurvey.Text = "DÉMARRER LA VISITE";
            }
        }
    }
}
