/*
 * Drives a survey form within a tour: it collects a photo, a text comment, an audio recording, a
 * position and, when the tour has a worklist, a set of worklist items. The constructor creates the
 * managers, wires the controls to their handlers and starts an itinerary, and OnAppearing
 * refreshes the worklist summary each time the page comes back into view. Recording and playback
 * share audioManager, and the record timer lives in timerDisposable so that stopping can clear it.
 * Worklist labels are loaded once into two dictionaries, which the summary and the item page then
 * read. Cancelling deletes any saved photo and audio files, then resets and closes the form.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Scout.Core.Audio;
using Scout.Core.Bus;
using Scout.Core.Compass;
using Scout.Core.File;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using ReactiveUI;
using Scout.Core.Firebase;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Location = Xamarin.Essentials.Location;
using System.Collections.Generic;

namespace Scout.Ui.Survey
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyFormPage : BasePage
    {
        /// <summary>
        /// Read by Finish: when it is null the form is reset with an empty Location, otherwise with
        /// the current one.
        /// </summary>
        public Action Dismiss { get; set; }

        private readonly TourManager tourManager;
        private readonly SurveyManager surveyManager;
        private readonly AudioManager audioManager;
        /// <summary>
        /// Holds only the one-second record timer subscription, so StopRecording can clear it
        /// without touching other subscriptions.
        /// </summary>
        private readonly CompositeDisposable timerDisposable;
        private readonly WorkListManager _workListManager;

        private string _workListId;
        /// <summary>
        /// Maps every worklist element id to its own label, roots and children alike; this is the
        /// map handed to the worklist item page.
        /// </summary>
        private Dictionary<string, string> _dictionary_IdElement_LabelElement;
        /// <summary>
        /// Maps element ids to display labels: roots keep their label and children get "parent /
        /// child", for example "Façade / Fissure".
        /// </summary>
        private Dictionary<string, string> _dictionary_IdElement_LabelElementEtLabelSousElement;

        private readonly string _tourId;
        /// <summary>
        /// File names of the current photo and recording; null or empty means none has been made,
        /// and the cancel path deletes a file only when its name is set.
        /// </summary>
        private string photoName, commentText, recordName;
        private Location location;
        private int counter;
        private double? direction;
        private bool isManualLocation;
        private bool isBusy;
        /// <summary>
        /// Set by the iOS double-tap handler so the delayed single-tap timer can tell that its tap
        /// was part of a double tap.
        /// </summary>
        private bool isDoubleTap;

        public SurveyFormPage(string tourId, Location initLocation)
        {
            tourManager = new TourManager();
            surveyManager = new SurveyManager();
            audioManager = new AudioManager();
            timerDisposable = new CompositeDisposable();
            _workListManager = new WorkListManager();

            // Must run before any line that touches a named control, including UpdatePosition and
            // the gesture setup below, because those controls only exist after this call.
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            _tourId = tourId;
            _workListId = null;
            _dictionary_IdElement_LabelElement = new Dictionary<string, string>();
            _dictionary_IdElement_LabelElementEtLabelSousElement = new Dictionary<string, string>();

            LoadSurveyCounter(tourId);

            UpdatePosition(initLocation);
            // Each page instance starts its itinerary under a freshly generated Guid, tied to this
            // tour.
            StartItinerary(Guid.NewGuid().ToString(), tourId);

            CompassTracker.Instance.StartListening();

            audioManager.OnPlayerFinished += OnPlayerFinished;

            switch (Device.RuntimePlatform)
            {
                // On Android a single tap takes a photo and a double tap picks one. On the image
                // container both are always passed isDestructive true; on the button it is true
                // only when a photo already exists.
                case Device.Android:
                    imgContainer.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(async () => await TakePhoto(isDestructive: true))
                    });
                    imgContainer.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 2,
                        Command = new Command(async () => await PickPhoto(isDestructive: true))
                    });
                    btnPhoto.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1,
                        Command = new Command(async () => await TakePhoto(isDestructive: photoName != null))
                    });
                    btnPhoto.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 2,
                        Command = new Command(async () => await PickPhoto(isDestructive: photoName != null))
                    });
                    break;
                case Device.iOS:
                    // OBLIGE PAR UN BUG SUR IOS (le double tap fait aussi un simple tap, il faut donc attendre...)
                    var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                    // The single-tap action waits 350 ms. A double tap in that window sets
                    // isDoubleTap, so the timer skips TakePhoto and only PickPhoto runs; the flag
                    // is reset at the start of every single tap.
                    tap.Tapped += (sender, e) =>
                    {
                        isDoubleTap = false;

                        // delayed single tap
                        Device.StartTimer(TimeSpan.FromMilliseconds(350d), () =>
                        {
                            if (!isDoubleTap)
                            {
                                Device.BeginInvokeOnMainThread(async () => await TakePhoto(photoName != null));
                            }

                            // Returning false makes Device.StartTimer fire once instead of
                            // repeating.
                            return false;
                        });
                    };
                    var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
                    doubleTap.Tapped += (sender, e) =>
                    {
                        isDoubleTap = true;
                        Device.BeginInvokeOnMainThread(async () => await PickPhoto(photoName != null));
                    };

                    imgContainer.GestureRecognizers.Add(tap);
                    imgContainer.GestureRecognizers.Add(doubleTap);
                    // The same two recognizer instances are attached to both views, so both share
                    // the one isDoubleTap flag.
                    btnPhoto.GestureRecognizers.Add(tap);
                    btnPhoto.GestureRecognizers.Add(doubleTap);
                    break;
            }

            commentEditor.TextChanged += OnCommentChanged;

            // grilleWorkList is made input-transparent when tapped and made tappable again by
            // RafraichirZoneWorkList, which blocks a second modal push while one is opening.
            grilleWorkList.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnGrilleWorkListClicked())
            });

            btnOpenPosition.Clicked += OnOpenPositionClicked;
            btnUpdatePosition.Clicked += OnUpdatePositionClicked;
            btnRecord.Clicked += OnRecordClicked;
            btnPlayRecord.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnPlayRecordClicked())
            });
            btnDeleteRecord.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => OnDeleteRecordClicked())
            });
            btnNewSurvey.Clicked += OnNewSurveyClicked;
            btnEndTour.Clicked += OnEndTourClicked;
            backButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => this.OnBackButtonPressed()),
            });

            // ShowOrNotWorkList sets _workListId only once the tour has loaded, so a summary
            // refresh that runs earlier does nothing.
            WireUpAudioToAppLifecycle();
            ShowOrNotWorkList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance, including the return from the modal worklist item page, so
            // the summary shows the items just chosen.
            RafraichirZoneWorkList();
            RefreshGpsStatus();
        }

        protected override bool OnBackButtonPressed()
        {
            // The confirmation runs asynchronously while the method returns true at once, so the
            // system back action is consumed and the page leaves only through Finish after "Oui".
            DisplayAlert("Annuler ce relevé ?",
                    "Voulez-vous vraiment annuler la création de ce relevé ? Les informations renseignées ne seront pas enregistrées.",
                    "Oui",
                    "Non")
                .ToObservable()
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(success =>
                {
                    // On "Oui" the photo and audio files already written to disk are removed
                    // before the reset, so a cancelled survey leaves neither file behind.
                    if (success)
                    {
                        if (!string.IsNullOrEmpty(photoName))
                        {
                            FileUtils.DeleteFile(FileUtils.GetPhotoPath(photoName));
                        }

                        if (!string.IsNullOrEmpty(recordName))
                        {
                            FileUtils.DeleteFile(FileUtils.GetRecordPath(recordName));
                        }

                        Finish();
                    }
                }).DisposeWith(disposables);
            return true;
        }

        private void WireUpAudioToAppLifecycle()
        {
            // Registers this page under "StopAudioMessage"; the handler stops an active recording
            // through StopRecording, so the timer and the disabled fields are restored too, and
            // restores the play button after stopping the player.
            MessagingCenter.Subscribe<StopAudioMessage>(this, "StopAudioMessage", (message) =>
            {
                // Stop audio when app goes in background
                if (audioManager.IsRecording)
                {
                    Console.WriteLine("Stoping audio recording when app goes in background");
                    StopRecording();
                }

                if (audioManager.IsPlaying)
                {
                    Console.WriteLine("Stoping audio player when app goes in background");
                    audioManager.StopPlayer();
                    SetUIPlayerStopped();
                }
            });
        }

        private async void Finish()
        {
            // PrepareUI runs before the page closes, so the counter, position, media and worklist
            // summary are already reset when the form is left.
            PrepareUI(Dismiss == null ? new Location() : location);

            // The form closes after it has been reset, so the caller always finds a cleared form.
            OnBackButtonClicked();
        }

        private void PrepareUI(Location location)
        {
            // Resets every field in turn: counter, position, photo, comment and recording, then
            // the worklist summary. isManualLocation is cleared last.
            LoadSurveyCounter(_tourId);
            UpdatePosition(location);
            UpdatePhoto(null);
            UpdateComment(null);
            UpdateRecord(null);

            RafraichirZoneWorkList();

            isManualLocation = false;
        }

        #region Comment

        private void OnCommentChanged(object sender, TextChangedEventArgs e)
        {
            UpdateComment(e.NewTextValue);
        }

        private void UpdateComment(string comment)
        {
            // The grey or green icon follows whether the comment is empty; commentText keeps the
            // value and the editor shows it, so UpdateComment(null) clears both.
            commentImage.Source = string.IsNullOrEmpty(comment) ? "comment_grey" : "comment_green";
            commentText = comment;
            commentEditor.Text = comment;
        }

        #endregion Comment

        #region Record

        private async void OnRecordClicked(object sender, EventArgs e)
        {
            // Checks the microphone permission, then requests it. If it is still refused, the user
            // may open the settings, and the method returns without recording in either case.
            if (await Permissions.CheckStatusAsync<Permissions.Microphone>() != PermissionStatus.Granted)
            {
                if (await Permissions.RequestAsync<Permissions.Microphone>() != PermissionStatus.Granted)
                {
                    if (await DisplayAlert("Permission requise", "L'application a besoin d'accéder au micro de votre téléphone pour ajouter un commentaire audio au relevé.", "Paramètres", "Plus tard"))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                    return;
                }
            }

            if (!audioManager.IsRecording)
            {
                // record
                if (string.IsNullOrEmpty(recordName))
                {
                    // An existing name is kept, so a new recording reuses the same file path
                    // instead of creating another name.
                    recordName = FileUtils.GenerateRecordName();
                }

                audioManager.StartRecord(FileUtils.GetRecordPath(recordName));

                // Fields are made input-transparent rather than disabled; btnRecord stays active
                // so the next tap can stop the recording.
                SetAudioRecordingOtherFieldsEnable(false);
                btnRecord.Text = "00:00";
                btnRecord.ImageSource = "stop_record";

                // Interval emits 0 first, one second after start, so the label shows the tick
                // count plus one; for example, after 75 ticks it shows 01:15.
                Observable.Interval(TimeSpan.FromSeconds(1))
                    .SubscribeOn(RxApp.TaskpoolScheduler)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(timer =>
                        {
                            // Minutes and seconds come from the seconds recorded, for example 125
                            // becomes 02:05.
                            btnRecord.Text = String.Format("{0:00}:{1:00}", Math.Floor(Convert.ToDouble(timer + 1) / 60), (timer + 1) % 60);
                        },
                        throwable =>
                        {
                            Console.WriteLine("Error on update record timer");
                        }).DisposeWith(timerDisposable);
            }
            else
            {
                // stop record
                StopRecording();
            }
        }

        /// <summary>
        /// Re-enables the fields, stops the recorder, then Clear disposes the timer subscription
        /// while keeping timerDisposable usable for the next recording; UpdateRecord then switches
        /// the UI to playback mode.
        /// </summary>
        private void StopRecording()
        {
            SetAudioRecordingOtherFieldsEnable(true);

            audioManager.StopRecord();
            timerDisposable.Clear();
            UpdateRecord(recordName);
        }

        private void SetAudioRecordingOtherFieldsEnable(bool isEnabled)
        {
            // InputTransparent stops touches without changing how the controls look; backButton
            // and grilleWorkList are not part of this list.
            btnPhoto.InputTransparent = !isEnabled;
            imgContainer.InputTransparent = !isEnabled;
            btnOpenPosition.InputTransparent = !isEnabled;
            btnUpdatePosition.InputTransparent = !isEnabled;
            commentEditor.InputTransparent = !isEnabled;
            btnNewSurvey.InputTransparent = !isEnabled;
            btnEndTour.InputTransparent = !isEnabled;
        }

        private async void OnPlayRecordClicked()
        {
            if (!audioManager.IsPlaying)
            {
                // Play
                audioManager.StartPlayer(FileUtils.GetRecordPath(recordName));
                lblPlayRecord.Text = "00:00";
                btnPlayRecord.Source = "stop_record";
                // Delete is blocked during playback and re-enabled by SetUIPlayerStopped when
                // playback stops or finishes.
                btnDeleteRecord.IsEnabled = false;

                // The duration is truncated to whole seconds, so 3.8 s gives 3 and the slider
                // steps through 1, 2 and 3; a duration of 0 or less starts playback without any
                // progress display.
                var duration = (int)DependencyService.Get<IAudioHelper>().GetDuration(FileUtils.GetRecordPath(recordName));

                if (duration > 0)
                {
                    sliderPlayRecord.Value = 0;
                    sliderPlayRecord.Maximum = duration;
                    try
                    {
                        for (var timer = 1; timer <= duration; timer++)
                        {
                            // Each step waits one second on audioManager's cancellation token. At
                            // timer 65 the label reads 01:05, and once the loop ends normally the
                            // label keeps its final value.
                            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), audioManager.Cts.Token);
                            sliderPlayRecord.Value = timer;
                            lblPlayRecord.Text = String.Format("{0:00}:{1:00}", Math.Floor(Convert.ToDouble(timer) / 60), timer % 60);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling the token makes Task.Delay throw OperationCanceledException,
                        // which ends the loop and puts the slider and label back to zero.
                        sliderPlayRecord.Value = 0;
                        lblPlayRecord.Text = "00:00";
                    }
                }
            }
            else
            {
                // Stop
                audioManager.StopPlayer();
                SetUIPlayerStopped();
            }
        }

        private void SetUIPlayerStopped()
        {
            // Shared by the stop button, the player-finished event and the background message, so
            // every path that stops playback restores the same play state.
            btnPlayRecord.Source = "play_record";
            btnDeleteRecord.IsEnabled = true;
        }

        private void OnPlayerFinished(object sender, EventArgs e)
        {
            SetUIPlayerStopped();
        }

        private async void OnDeleteRecordClicked()
        {
            if (await DisplayAlert("Supprimer le commentaire audio ?", "Voulez-vous vraiment supprimer le commentaire audio ?", "Valider", "Annuler"))
            {
                Console.WriteLine("Deleted audio path : " + FileUtils.GetRecordPath(recordName));
                FileUtils.DeleteFile(FileUtils.GetRecordPath(recordName));
                UpdateRecord(null);
            }
        }

        private void UpdateRecord(string fileName)
        {
            // A non-empty name shows the playback block and hides the record button and hint; null
            // or empty hides the playback block and resets the slider and label to zero.
            if (!string.IsNullOrEmpty(fileName))
            {
                recordedContainer.IsVisible = true;
                audioImage.Source = "mic_green";

                btnRecord.Text = "Enregistrer";
                btnRecord.ImageSource = "record";

                btnRecord.IsVisible = false;
                audioHint.IsVisible = false;
            }
            else
            {
                recordedContainer.IsVisible = false;
                audioImage.Source = "mic_grey";

                lblPlayRecord.Text = "00:00";
                sliderPlayRecord.Value = 0;

                btnRecord.IsVisible = true;
                audioHint.IsVisible = true;
            }

            // Assigned last, so UpdateRecord(null) also clears recordName, and the next recording
            // then generates a new name.
            recordName = fileName;
        }

        #endregion Record
        #region WorkList

        private void ShowOrNotWorkList()
        {
            tourManager.LoadTour(_tourId)
               .SubscribeOn(RxApp.TaskpoolScheduler)
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(tour =>
               {
                   // A tour with an empty or whitespace WorkListId leaves _workListId null, which
                   // hides the worklist grid and its separator.
                   if (!string.IsNullOrEmpty(tour.WorkListId) && !string.IsNullOrWhiteSpace(tour.WorkListId))
                   {
                       _workListId = tour.WorkListId;
                   }

                   if (_workListId != null)
                   {
                       grilleWorkList.IsVisible = true;
                       boxViewWorkList.IsVisible = true;

                       // Flattens the element list into single elements and fills both
                       // dictionaries on the main thread. Dictionary.Add throws on a repeated id,
                       // so each element id must appear only once.
                       _workListManager.LoadAllElementsWorkList(_workListId)
                       .SelectMany(elements => elements)
                       .SubscribeOn(RxApp.TaskpoolScheduler)
                       .ObserveOn(RxApp.MainThreadScheduler)
                       .Select(element =>
                        {
                            _dictionary_IdElement_LabelElement.Add(element.Id, element.Label);
                            if (element.IdParent == null)
                            {
                                _dictionary_IdElement_LabelElementEtLabelSousElement.Add(element.Id, element.Label);
                            }
                            return element;
                        })
                        .ToList()
                        .SelectMany(elements => elements)
                        .Select(element =>
                        {
                            // The first ToList waits until every root is in the combined
                            // dictionary before this second pass runs. A child gets "parent /
                            // child" only if its parent key is already present when the child is
                            // reached.
                            if (element.IdParent != null && _dictionary_IdElement_LabelElementEtLabelSousElement.ContainsKey(element.IdParent))
                            {
                                _dictionary_IdElement_LabelElementEtLabelSousElement.Add(element.Id, _dictionary_IdElement_LabelElementEtLabelSousElement[element.IdParent] + " / " + element.Label);
                            }
                            return element;
                        })
                        .ToList()
                        .Subscribe();
                    }
                   else
                   {
                       grilleWorkList.IsVisible = false;
                       boxViewWorkList.IsVisible = false;
                   }
               }).DisposeWith(disposables);
        }

        private void RafraichirZoneWorkList()
        {
            if (_workListId != null)
            {
                // chaine collects one line per saved value whose element id is known; ids missing
                // from the combined dictionary are skipped.
                string chaine = "";
                _workListManager.LoadAllValueElementsWorkList()
                    .SubscribeOn(RxApp.TaskpoolScheduler)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .SelectMany(valuesElement => valuesElement)
                    .Select(valueElement =>
                    {
                        // For values on a root "Façade" and its child "Fissure", chaine becomes
                        // "Façade\r\nFaçade / Fissure\r\n", and the label shows both lines.
                        if (_dictionary_IdElement_LabelElementEtLabelSousElement.ContainsKey(valueElement.IdElement))
                        {
                            chaine = chaine + _dictionary_IdElement_LabelElementEtLabelSousElement[valueElement.IdElement] + "\r\n";
                        }

                        return valueElement;
                    })
                    .ToList()
                    .Subscribe(_ =>
                    {
                        // ToList holds back this update until all values have been read, so the
                        // icon and text are set once; with no matching value the grey icon and the
                        // prompt text are shown.
                        worklistImage.Source = string.IsNullOrEmpty(chaine) ? "worklist_grey" : "worklist_green";
                        labelItemsWorkList.Text = string.IsNullOrEmpty(chaine) ? "Ajoutez des items à votre relevé" : chaine;
                    },
                        throwable =>
                        {
                            // A loading error is reported to the crash helper and its message is
                            // shown to the user.
                            DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                            DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                        }).DisposeWith(disposables);

                // This runs right after the subscription is set up, not after it completes, so the
                // grid accepts taps again even while the summary is still loading.
                grilleWorkList.InputTransparent = false;
            }
        }

        private async void OnGrilleWorkListClicked()
        {
            // Blocks further taps until RafraichirZoneWorkList runs again in OnAppearing after the
            // modal closes.
            grilleWorkList.InputTransparent = true;

            await Navigation.PushModalAsync(new SurveyWorkListItemPage(_workListId, null, _dictionary_IdElement_LabelElement));
        }

        private async System.Threading.Tasks.Task<int> GetNumberOfElementsWorkList()
        {
            // Reloads the element list from the worklist manager instead of counting the cached
            // dictionaries, so the count reflects the store at the time of the call.
            var elements = await _workListManager.LoadAllElementsWorkList(_workListId);

            return elements.Count;
        }
        #endregion WorkList
    }
}
