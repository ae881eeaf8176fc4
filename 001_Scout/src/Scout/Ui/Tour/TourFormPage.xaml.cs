/*
 * Page for starting a new tour. An operator name is required, while a tour name and one work list
 * are optional, and both text entries strip characters that are not allowed in file names. Work
 * lists are loaded again each time the page appears. That load and the tour creation run on the
 * task pool, and their results are applied on the main thread. A successful creation stores the
 * operator name for next time, pushes the tour page and removes this form so that Back does not
 * return to it. Subscriptions are added to the inherited disposables.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Scout.Core.File;
using Scout.Core.Firebase;
using Scout.Core.Prefs;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using Scout.Ui;
using Scout.Ui.Tour;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Ui.Tour
{
    public partial class TourFormPage : BasePage
    {
        TourManager tourManager = new TourManager();
        WorkListManager _workListManager = new WorkListManager();

        public TourFormPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            Title = "Nouvelle visite";
            // Prefilled with the operator of the last tour created successfully; it is set before
            // the TextChanged handler is attached, so the stored value is not filtered here.
            entryOperator.Text = PreferencesManager.LastOperatorName;
            entryOperator.TextChanged += OnEntryTextChanged;
            entryName.TextChanged += OnEntryTextChanged;
            btnNewTour.Clicked += OnNewTourClicked;

            pickerWorkList.SelectedIndexChanged += PickerWorkList_SelectedIndexChanged;
            btnSuppWorkListChoice.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OnBtnSuppWorkListChoiceClicked(); })
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so returning to the page refreshes the picker, and each
            // call adds another subscription.
            ChargerListesMetiers();
        }

        // ---- Listes metier ----

        void ChargerListesMetiers()
        {
            _workListManager.LoadAllWorkList()
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(workLists =>
                {
                    // A null result and an empty list are handled the same way: the picker is
                    // hidden and disabled and a notice is shown instead.
                    if (workLists == null || workLists.Count == 0)
                    {
                        labelAucuneListeMetierChargee.IsVisible = true;
                        pickerWorkList.IsEnabled = false;
                        pickerWorkList.IsVisible = false;
                    }
                    else
                    {
                        pickerWorkList.ItemsSource = workLists;
                        pickerWorkList.IsEnabled = true;
                        pickerWorkList.IsVisible = true;
                        labelAucuneListeMetierChargee.IsVisible = false;
                    }
                })
                .DisposeWith(disposables);
        }

        void PickerWorkList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (pickerWorkList.SelectedItem != null)
            {
                // The two image sources show the clear button as active or grey, depending on
                // whether there is a selection to clear.
                btnSuppWorkListChoice.Source = "supp_workListChoice";
            }
            else
            {
                btnSuppWorkListChoice.Source = "supp_workListChoice_grey";
            }
        }

        void OnBtnSuppWorkListChoiceClicked()
        {
            // Clearing the selection raises SelectedIndexChanged, which turns the clear button
            // grey again.
            pickerWorkList.SelectedItem = null;
        }

        // ---- Validation du nom de visite (caracteres interdits) ----

        void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // Rewriting the text raises TextChanged again, and that second pass finds nothing to
            // remove, so it stops; for example, "a/b" becomes "ab" if '/' is one of the invalid
            // characters.
            if (sender is Entry entry && e.NewTextValue.IndexOfAny(FileUtils.InvalidFileNameChars) != -1)
            {
                ShowError();
                entry.Text = new string(e.NewTextValue.Where(c => !FileUtils.InvalidFileNameChars.Contains(c)).ToArray());
            }
        }

        void ShowError()
        {
            var animation = new Animation();
            // Over the 3000 ms run the height grows from 0 to 40 in the first fifth (600 ms),
            // holds, then shrinks back in the last fifth, with a frame every 16 ms.
            var FadeInAnimation = new Animation(d => error.HeightRequest = d, 0, 40, Easing.SpringOut);
            var FadeOutAnimation = new Animation(d => error.HeightRequest = d, 40, 0, Easing.SpringIn);
            animation.Add(0, .2, FadeInAnimation);
            animation.Add(.8, 1, FadeOutAnimation);
            animation.Commit(error, "InvalidCharErrorAnimations", 16, 3000);
        }

        // ---- Creation de visite ----

        void OnNewTourClicked(object sender, EventArgs e)
        {
            // Only the operator is checked; the tour name may be empty or null.
            if (string.IsNullOrWhiteSpace(entryOperator.Text))
            {
                DisplayAlert("Création impossible", "Vous devez renseigner le nom de l'opérateur pour créer votre visite.", "Ok");
            }
            else
            {
                CreateTour();
            }
        }

        void CreateTour()
        {
            // liste métier selectionnee
            string selectedWorkListId = null;
            if (pickerWorkList.SelectedItem != null)
            {
                // The 'as' cast means an item of another type leaves the id null, so the tour is
                // created with no work list.
                var selectedWorkList = pickerWorkList.SelectedItem as WorkListEntity;
                if (selectedWorkList != null)
                {
                    selectedWorkListId = selectedWorkList.Id;
                }
            }

            // The operator is trimmed both here and when saved, so the stored name matches the one
            // on the tour.
            tourManager.CreateTour(entryOperator.Text.Trim(), entryName.Text, selectedWorkListId)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(
                    tourId => {
                        PreferencesManager.LastOperatorName = entryOperator.Text.Trim();
                        OpenTour(tourId);
                    },
                    throwable => {
                        // The error is reported to crash tracking and its message is shown, and
                        // the form stays open so the user can try again.
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    }
                ).DisposeWith(disposables);
        }

        void OpenTour(string tourId)
        {
            Navigation.PushAsync(new TourPage(tourId));
            // The form is removed after the push, so the stack goes from the previous page
            // straight to the tour.
            Navigation.RemovePage(this);
        }
    }
}
