/*
 * Handles the survey form's position, photo and save steps. A position comes from the GPS button,
 * from a photo's EXIF data or from the tracker's last known location, and is kept in `location`.
 * Photos go through `TakePhoto` or `PickPhoto`, which check permissions under the `isBusy` guard.
 * They then hand off to `RequestCamera` or `RequestGallery`, which copy the file, read its
 * metadata and call `UpdatePhoto`. Saving goes through `IsValidSurvey` and `IsEmptySurvey` into
 * `CreateSurvey`, which stores the survey from the shared `photoName`, `commentText`,
 * `recordName`, `location` and `direction` fields. All Rx subscriptions are added to
 * `disposables`.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ReactiveUI;
using Scout.Component;
using Scout.Core.Compass;
using Scout.Core.Extension;
using Scout.Core.File;
using Scout.Core.Firebase;
using Scout.Core.Itinerary;
using Scout.Core.Location;
using Scout.Core.Prefs;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using XLocation = Xamarin.Essentials.Location;
using System.Threading.Tasks;

namespace Scout.Ui.Survey {
    public partial class SurveyFormPage : BasePage {

        /// <summary>
        /// Chooses the tracking mechanism by platform: iOS uses the shared tracker directly and
        /// Android goes through the platform helper. On any other platform nothing is started.
        /// </summary>
        private void StartItinerary(string itineraryId, string tourId) {
            switch (Device.RuntimePlatform) {
                case Device.iOS: {
                        ItineraryTracker.Instance.StartListening(itineraryId, tourId);
                        break;
                    }
                case Device.Android: {
                        // Start Foreground service to enable our location background service
                        DependencyService.Get<IItineraryHelper>().StartItinerary(itineraryId, tourId);
                        break;
                    }

            }
        }

        /// <summary>
        /// Mirrors `StartItinerary`, so tracking stops through the same mechanism that started it;
        /// other platforms do nothing.
        /// </summary>
        private void StopItinerary() {
            switch (Device.RuntimePlatform) {
                case Device.iOS: {
                        // Stop location manager 
                        ItineraryTracker.Instance.StopListening();
                        break;
                    }
                case Device.Android: {
                        // Stop Foreground service to disable our location background service
                        DependencyService.Get<IItineraryHelper>().StopItinerary();
                        break;
                    }
            }
        }

        private void RefreshGpsStatus() {
            // Queries the GPS status once per second and updates the indicator on the main thread.
            // In Rx an error ends the sequence, so after the first failure only the log line runs
            // and polling stops.
            Observable.Interval(TimeSpan.FromSeconds(1))
                .SelectMany(t => LocationManager.Instance.GetGpsStatus())
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(gpsStatus => { gpsStateView.Update(gpsStatus); },
                    throwable => { Console.WriteLine("Error on refresh gps status"); })
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Opens the device map app at the survey position, labelled with the survey number. It
        /// does nothing while no position is set.
        /// </summary>
        private async void OnOpenPositionClicked(object sender, EventArgs e) {
            if (location != null) {
                var options = new MapLaunchOptions { Name = $"Relevé n°{counter}" };
                await Map.OpenAsync(location, options);
            }
        }

        /// <summary>
        /// Asks the user to stand at the exact survey spot first; a cancel leaves the position
        /// unchanged.
        /// </summary>
        private async void OnUpdatePositionClicked(object sender, EventArgs e) {
            var answer = await this.DisplayAlert("Coordonnées GPS du relevé",
                "Positionnez l'appareil à l'endroit exact du relevé puis appuyer sur Ok.", "Ok", "Annuler");

            if (answer) {
                // This text stays on the button until `UpdatePosition` rewrites it, on success or
                // on error.
                this.btnOpenPosition.Text = "Récupération en cours...";
                LocationManager.Instance.GetLocation()
                    .SubscribeOn(RxApp.TaskpoolScheduler)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(position => {
                        UpdatePosition(position);
                        // Marks the position as chosen by the user, which lets a position alone
                        // make a survey valid in `IsValidSurvey` and non-empty in `IsEmptySurvey`.
                        isManualLocation=true;

                        // Toast over 1500 ms at a 16 ms frame rate: the height grows from 0 to 40
                        // during the first 20% (300 ms), holds, then shrinks back to 0 during the
                        // last 20%.
                        new Animation {
                            {0, 0.2, new Animation(d => { toastPositionGPSEnregistree.HeightRequest = d; }, 0, 40,
                                Easing.SpringOut)},
                            {0.8, 1, new Animation(d => { toastPositionGPSEnregistree.HeightRequest = d; }, 40, 0,
                                Easing.SpringIn)}
                        }.Commit(toastPositionGPSEnregistree, "ToastAnimations", 16, 1500);
                    },
                        throwable => {
                            // Re-renders the previous position so the button drops the "in
                            // progress" text set before the request.
                            UpdatePosition(location);
                            DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                            this.DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                        }).DisposeWith(disposables);
            }
        }

        /// <summary>
        /// Stores the position in the shared field and renders it. For example, latitude 48.8566123
        /// is shown as 48.856612° (N6), and altitude 35.6 is shown as "Alt : 36m" (N0). A null
        /// position shows the orange "no position" state.
        /// </summary>
        private void UpdatePosition(XLocation location) {
            this.location = location;

            if (location != null) {
                var alt = "Alt : ---m";
                if (location.Altitude.HasValue) {
                    alt = $"Alt : {location.Altitude:N0}m";
                }

                btnOpenPosition.Text = $"{location.Latitude:N6}° / {location.Longitude:N6}° / " + alt;
                btnOpenPosition.BackgroundColor = (Color) Application.Current.Resources["ColorBrownishGrey"];
                locationImage.Source = "location_green";
            } else {
                btnOpenPosition.Text = "Pas de position";
                btnOpenPosition.BackgroundColor = (Color) Application.Current.Resources["ColorPumpkin"];
                locationImage.Source = "location_orange";
            }
        }

        /// <summary>
        /// Refreshes the preview from the photo file name; a null or empty name clears the preview.
        /// In both cases it records `photoName` and re-enables the other fields.
        /// </summary>
        private void UpdatePhoto(string fileName) {
            if (!string.IsNullOrEmpty(fileName)) {
                photoImage.Source = "photo_green";
                imgPhoto.Source = FileUtils.GetPhotoPath(fileName);
                imgContainer.IsVisible = true;
                imgArrow.IsVisible = false;
                photoHint.IsVisible = false;
            } else {
                photoImage.Source = "photo_grey";
                imgPhoto.Source = null;
                imgContainer.IsVisible = false;
                imgArrow.IsVisible = true;
                photoHint.IsVisible = true;
                // Direction belongs to the photo, so removing the photo also clears it.
                direction = null;
            }

            photoName = fileName;
            // Undoes the `SetPhotoOtherFieldsEnable(false)` done in `RequestCamera` and
            // `RequestGallery` before the camera or gallery opens.
            SetPhotoOtherFieldsEnable(true);
        }

        /// <summary>
        /// Deletes the file on disk before clearing the name, since `UpdatePhoto(null)` sets
        /// `photoName` to null. It also releases the `isBusy` flag taken by `TakePhoto` or
        /// `PickPhoto`.
        /// </summary>
        private void DeletePhoto() {
            Console.WriteLine("Deleted photo path : " + FileUtils.GetPhotoPath(photoName));
            FileUtils.DeleteFile(FileUtils.GetPhotoPath(photoName));
            UpdatePhoto(null);
            isBusy = false;
        }

        /// <summary>
        /// The `isBusy` guard drops repeated taps while permission dialogs or the action sheet are
        /// open. Every exit path resets it, either here, in `DeletePhoto` or in `RequestCamera`.
        /// With `isDestructive` set, the user chooses between taking a new photo and deleting the
        /// current one.
        /// </summary>
        private async Task TakePhoto(bool isDestructive = false) {
            if (isBusy) return;

            isBusy = true;
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted) {
                status = await Permissions.RequestAsync<Permissions.Camera>();
                if (status != PermissionStatus.Granted) {
                    // `isBusy` is released before the dialog, so the user can tap again while it
                    // is still showing.
                    isBusy = false;
                    // Choosing "Paramètres" opens the settings and ends the flow, since camera
                    // permission is still not granted at this point.
                    if (await this.DisplayAlert("Permission requise",
                        "L'application a besoin d'accéder à la caméra de votre téléphone pour ajouter une photo au relevé.",
                        "Paramètres", "Plus tard")) {
                        AppInfo.ShowSettingsUI();
                    }
                    return;
                }
            }

            // Storage write permission is checked only on Android. A denial there ends the flow in
            // the same way as a camera denial.
            if (Device.RuntimePlatform == Device.Android) {
                status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted) {
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    if (status != PermissionStatus.Granted) {
                        isBusy = false;
                        if (await this.DisplayAlert("Permission requise",
                            "L'application a besoin d'accéder au stockage de votre téléphone pour ajouter une photo au relevé.",
                            "Paramètres", "Plus tard")) {
                            AppInfo.ShowSettingsUI();
                        }
                        return;
                    }
                }
            }

            if (isDestructive) {
                // The action sheet returns the text of the chosen button. A cancel or a dismissal
                // matches neither label, so it reaches the branch where `delete` is false and only
                // `isBusy` is released.
                var action = await this.DisplayActionSheet(null, "Annuler",
                    isDestructive ? "Supprimer la photo" : null, "Prendre une photo");
                if ("Prendre une photo".Equals(action)) {
                    RequestCamera();
                } else {
                    var delete = "Supprimer la photo".Equals(action);
                    if (delete) {
                        // A second confirmation is needed before deleting; choosing "Annuler"
                        // keeps the photo.
                        delete = await this.DisplayAlert("Supprimer la photo ?",
                            "Voulez-vous vraiment supprimer cette photo ?", "Valider", "Annuler");
                    }

                    if (delete) {
                        DeletePhoto();
                    } else {
                        isBusy = false;
                    }
                }
            } else {
                RequestCamera();
            }
        }

        /// <summary>
        /// Releases `isBusy` right away, so the guard covers only the permission and choice steps,
        /// not the camera session. If the device has no usable camera, it returns silently without
        /// changing the photo.
        /// </summary>
        private async void RequestCamera() {
            isBusy = false;
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported) {
                return;
            }

            // Makes the other inputs ignore touches while the camera is open; a cancelled capture
            // (null file) turns them back on.
            SetPhotoOtherFieldsEnable(false);

            // Photo size and quality come from the preferences, with the size converted to
            // `PhotoSize` by `ToEnum`. `SaveMetaData` keeps the EXIF data that `ExtractMetadata`
            // reads.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions {
                DefaultCamera = CameraDevice.Rear,
                PhotoSize = PreferencesManager.PhotoResolution.ToEnum<PhotoSize>(),
                CompressionQuality = PreferencesManager.PhotoQuality,
                SaveMetaData = true
            });

            if (file == null) {
                SetPhotoOtherFieldsEnable(true);
                return;
            }

            // The previous photo file is deleted before a new name is generated, so a survey keeps
            // one photo file. The capture is copied into the images directory under the new name,
            // and the temporary media file is then deleted.
            if (photoName != null) FileUtils.DeleteFile(FileUtils.GetPhotoPath(photoName));
            photoName = FileUtils.GeneratePhotoName();
            var filePath = DependencyService.Get<IFileHelper>().CopyFile(FileUtils.GetImagesDirectory(), file.Path,
                photoName, true);
            Console.WriteLine("Taken photo path : " + filePath);
            FileUtils.DeleteFile(file.Path);

            // Passing `true` lets the direction fall back to the compass when the photo has no
            // direction tag.
            ExtractMetadata(filePath, true);

            UpdatePhoto(photoName);
        }

        /// <summary>
        /// Follows the same guard, permission and action-sheet flow as `TakePhoto`, but asks for
        /// the Photos permission and selects from the gallery.
        /// </summary>
        private async Task PickPhoto(bool isDestructive = false) {
            if (isBusy) return;

            isBusy = true;
            var status = await Permissions.CheckStatusAsync<Permissions.Photos>();
            if (status != PermissionStatus.Granted) {
                status = await Permissions.RequestAsync<Permissions.Photos>();
                if (status != PermissionStatus.Granted) {
                    isBusy = false;
                    if (await this.DisplayAlert("Permission requise",
                        "L'application a besoin d'accéder à la galerie de votre téléphone pour ajouter une photo au relevé.",
                        "Paramètres", "Plus tard")) {
                        AppInfo.ShowSettingsUI();
                    }
                    return;
                }
            }

            if (Device.RuntimePlatform == Device.Android) {
                status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted) {
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    if (status != PermissionStatus.Granted) {
                        isBusy = false;
                        if (await this.DisplayAlert("Permission requise",
                            "L'application a besoin d'accéder au stockage de votre téléphone pour ajouter une photo au relevé.",
                            "Paramètres", "Plus tard")) {
                            AppInfo.ShowSettingsUI();
                        }
                        return;
                    }
                }
            }

            if (isDestructive) {
                var action = await this.DisplayActionSheet(null, "Annuler",
                    isDestructive ? "Supprimer la photo" : null, "Sélectionner une photo");
                if ("Sélectionner une photo".Equals(action)) {
                    RequestGallery();
                } else {
                    var delete = "Supprimer la photo".Equals(action);
                    if (delete) {
                        delete = await this.DisplayAlert("Supprimer la photo ?",
                            "Voulez-vous vraiment supprimer cette photo ?", "Valider", "Annuler");
                    }

                    if (delete) {
                        DeletePhoto();
                    } else {
                        isBusy = false;
                    }
                }
            } else {
                RequestGallery();
            }
        }

        /// <summary>
        /// Follows the same steps as `RequestCamera` for a gallery pick, with no
        /// camera-availability check and no compass fallback for the direction.
        /// </summary>
        private async void RequestGallery() {
            isBusy = false;
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsPickPhotoSupported) {
                return;
            }

            SetPhotoOtherFieldsEnable(false);

            var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions {
                PhotoSize = PreferencesManager.PhotoResolution.ToEnum<PhotoSize>(),
                CompressionQuality = PreferencesManager.PhotoQuality,
                SaveMetaData = true
            });

            if (file == null) {
                SetPhotoOtherFieldsEnable(true);
                return;
            }

            if (photoName != null) FileUtils.DeleteFile(FileUtils.GetPhotoPath(photoName));
            photoName = FileUtils.GeneratePhotoName();
            var filePath = DependencyService.Get<IFileHelper>().CopyFile(FileUtils.GetImagesDirectory(), file.Path,
                photoName, true);
            Console.WriteLine("Picked photo path : " + filePath);
            FileUtils.DeleteFile(file.Path);

            ExtractMetadata(filePath, false);

            UpdatePhoto(photoName);
        }

        /// <summary>
        /// Reads the photo's EXIF tags to set the survey position and direction. A position is
        /// taken only when latitude, longitude, altitude and both hemisphere references are all
        /// present; otherwise the tracker's last known location is used, and if that is null too
        /// the position is left as it was. Only `ExifLibException` is caught, which leaves the
        /// position and direction unchanged; other exceptions propagate to the caller.
        /// </summary>
        private void ExtractMetadata(string filePath, bool isFromCamera) {
            Console.WriteLine("Extract metadata for photo " + filePath);
            try {
                using (var reader = new ExifLib.ExifReader(filePath)) {
                    Console.WriteLine(
                        $"--Latitude ({reader.GetLatitudeRef()}) {reader.GetLatitude()} - Longitude ({reader.GetLongitudeRef()}) {reader.GetLongitude()}");
                    if (reader.GetLatitude() != null && reader.GetLongitude() != null && reader.GetAltitude() != null &&
                        reader.GetLatitudeRef() != null && reader.GetLongitudeRef() != null) {
                        // GPS data are all written
                        var altitudeRef = reader.GetAltitudeRef();
                        // The hemisphere references set the sign. For example, latitude 45.2 with
                        // ref "S" becomes -45.2, and longitude 3.1 with ref "W" becomes -3.1.
                        var photoLocation = new XLocation {
                            Latitude = (reader.GetLatitudeRef() == "N" ? 1 : -1) * reader.GetLatitude().Value,
                            Longitude = (reader.GetLongitudeRef() == "E" ? 1 : -1) * reader.GetLongitude().Value
                        };
                        // An altitude ref of 0 keeps the altitude positive and any other value
                        // except 255 makes it negative. With 255, `Altitude` stays unset, so
                        // `UpdatePosition` shows "---m".
                        if (altitudeRef != 255) {
                            photoLocation.Altitude = (altitudeRef == 0 ? 1 : -1) * reader.GetAltitude().Value;
                        }

                        UpdatePosition(photoLocation);
                    } else if (ItineraryTracker.Instance.LastKnownLocation != null) {
                        // No GPS data from photo, take last known location
                        UpdatePosition(ItineraryTracker.Instance.LastKnownLocation);
                    }

                    Console.WriteLine($"--Direction ({reader.GetDirectionRef()}) {reader.GetDirection()}");
                    // The direction comes from EXIF when both the value and its reference are
                    // present. Otherwise a camera photo takes the compass's last known direction,
                    // and a gallery photo clears it.
                    if (reader.GetDirection() != null && reader.GetDirectionRef() != null) {
                        this.direction = reader.GetDirection();
                    } else if (isFromCamera) {
                        this.direction = CompassTracker.Instance.LastKnownDirection;
                        Console.WriteLine($"Get last known direction from compass {this.direction}");
                    } else {
                        this.direction = null;
                    }
                }
            } catch (ExifLib.ExifLibException ex) {
                Console.WriteLine($"Exception on retrieve metadata: {ex} ");
            }
        }

        /// <summary>
        /// `InputTransparent` makes these controls ignore touches without changing how they look.
        /// </summary>
        private void SetPhotoOtherFieldsEnable(bool isEnabled) {
            btnUpdatePosition.InputTransparent = !isEnabled;
            commentEditor.InputTransparent = !isEnabled;
            grilleWorkList.InputTransparent = !isEnabled;
            btnRecord.InputTransparent = !isEnabled;
            btnPlayRecord.InputTransparent = !isEnabled;
            btnDeleteRecord.InputTransparent = !isEnabled;
            btnNewSurvey.InputTransparent = !isEnabled;
            btnEndTour.InputTransparent = !isEnabled;
        }

        /// <summary>
        /// The survey number is one more than the number of stored surveys for the tour. For
        /// example, 3 saved surveys give a counter of 4, shown as "(4)". `CreateSurvey` and the map
        /// label use this number.
        /// </summary>
        private void LoadSurveyCounter(string tourId) {
            surveyManager.LoadSurveys(tourId)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(surveys => {
                    counter = surveys.Count + 1;
                    surveyCounter.Text = $"({counter})";
                },
                    throwable => {
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        this.DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    }).DisposeWith(disposables);
        }

        private async void OnNewSurveyClicked(object sender, EventArgs e) {

            // Blocks saving a survey with no content. The message mentions work-list items only
            // when a work list is set.
            if (! await IsValidSurvey())
            {
                var message = "";
                if (String.IsNullOrEmpty(_workListId))
                {
                    message = "Un relevé doit être composé au minimum d'une photo, d'un commentaire écrit ou audio ou d'une position manuelle.";
                }
                else
                {
                    message = "Un relevé doit être composé au minimum d'une photo, d'un commentaire écrit ou audio ou d'une position manuelle ou d'un item métier.";
                }
                
                await this.DisplayAlert("Donnée manquante", 
                        message
                    ,
                    "Ok");
                return;
            }

            CreateSurvey(false);
        }

        private async void OnEndTourClicked(object sender, EventArgs e) {
            // A completely empty survey ends the tour without saving anything. A survey with some
            // content must still pass `IsValidSurvey`; otherwise it is saved and the page closes.
            if (await IsEmptySurvey()) {
                Finish();
                return;
            }

            if (!await IsValidSurvey())
            {
                var message = "";
                if (String.IsNullOrEmpty(_workListId))
                {
                    message = "Un relevé doit être composé au minimum d'une photo, d'un commentaire écrit ou audio ou d'une position manuelle.";
                }
                else
                {
                    message = "Un relevé doit être composé au minimum d'une photo, d'un commentaire écrit ou audio ou d'une position manuelle ou d'un item métier.";
                }
                
                await this.DisplayAlert("Donnée manquante", 
                    message
                    ,
                    "Ok");
                return;
            }
            CreateSurvey(true);
        }

        /// <summary>
        /// Saves the survey, loads and re-saves its tour, and then clears the work-list values, in
        /// that order. Because of `SelectMany`, a failure at any step skips the later ones, so the
        /// work list is cleared only after the tour is saved. Errors in loading the work list are
        /// handled by the outer subscription.
        /// </summary>
        private void CreateSurvey(bool backToHome) {
            
            // The work-list values are read first and passed into CreateSurvey. Once the survey
            // and tour are saved they are cleared, so the next survey starts with an empty work list.
            _workListManager.LoadAllValueElementsWorkList().SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(valuesElementWorkList=>{
               surveyManager.CreateSurvey(_tourId, counter, photoName, commentText, recordName, location, direction, valuesElementWorkList.ToList())
                    .SelectMany(surveyId => tourManager.LoadTour(_tourId))
                    .SelectMany(tourEntity => tourManager.SaveTour(tourEntity))
                    .SelectMany(_ => _workListManager.DeleteAllValueElementWorkList())
                    .SubscribeOn(RxApp.TaskpoolScheduler)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(rowId => {
                        // Closes the page when the tour is ending. Otherwise it stops any audio
                        // playback and resets the form for the next survey, seeded with the
                        // tracker's last known location.
                        if (backToHome) {
                            Finish();
                        } else {
                            if (audioManager.IsPlaying) {
                                audioManager.StopPlayer();
                                SetUIPlayerStopped();
                            }

                            PrepareUI(ItineraryTracker.Instance.LastKnownLocation);

                            // The same toast shape over 3000 ms: a 600 ms grow, a hold, then a 600
                            // ms shrink.
                            new Animation {
                                {0, 0.2, new Animation(d => { toastReleveEnregistre.HeightRequest = d; }, 0, 40, Easing.SpringOut)},
                                {0.8, 1, new Animation(d => { toastReleveEnregistre.HeightRequest = d; }, 40, 0, Easing.SpringIn)}
                            }.Commit(toastReleveEnregistre, "ToastAnimations", 16, 3000);
                        }
                    },
                        throwable => {
                            DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                            this.DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                        })
                    .DisposeWith(disposables);
            },
                throwable => {
                    DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                    this.DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                }).DisposeWith(disposables);
            

        }

        /// <summary>
        /// A manual position counts only when the position is not null. The work-list items are
        /// counted only when every other field is empty, so the query is skipped whenever possible.
        /// </summary>
        private async Task<bool> IsValidSurvey(){
            var isValid = !string.IsNullOrEmpty(photoName) || !string.IsNullOrEmpty(commentText) ||
                                   !string.IsNullOrEmpty(recordName) || (isManualLocation && location != null);
            if (!isValid)
            {
                isValid = await GetNumberOfWorkListItems() != 0;
            }

            return isValid;
        }

        /// <summary>
        /// This is not the exact opposite of `IsValidSurvey`. If `isManualLocation` is true while
        /// `location` is null and nothing else is filled in, the survey is neither empty nor valid,
        /// so `OnEndTourClicked` shows the missing-data message instead of finishing.
        /// </summary>
        private async Task<bool> IsEmptySurvey()
        {
            var isEmpty = string.IsNullOrEmpty(photoName) && string.IsNullOrEmpty(commentText) &&
                          string.IsNullOrEmpty(recordName) && !isManualLocation;
            if (isEmpty)
            {
                isEmpty = await GetNumberOfWorkListItems() == 0;
            }

            return isEmpty;

        }
    }
}
