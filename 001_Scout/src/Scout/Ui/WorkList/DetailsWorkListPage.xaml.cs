/*
 * A Xamarin.Forms page shows one work list, found by its id. Each time the page appears, it loads
 * the list on a background scheduler and fills the header on the main thread. It then loads the
 * list's elements and builds display rows: each top-level element gets a row, and each child's
 * label is appended to its parent's row text. The toolbar delete action asks for confirmation,
 * deletes the list and pops the page. Every subscription is disposed with the inherited
 * disposables, and each error is sent to the crash helper and shown in an alert.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Scout.Core.Firebase;
using Scout.Logic.WorkList;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Scout.Ui.WorkList
{
    public partial class DetailsWorkListPage : BasePage
    {
        private readonly WorkListManager _workListManager = new WorkListManager();
        /// <summary>
        /// Set once in the constructor and used by both the load and the delete calls.
        /// </summary>
        private readonly string _workListId;

        public DetailsWorkListPage(string workListId)
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            _workListId = workListId;
            // The handler is attached once here, not in OnAppearing, so repeated appearances don't
            // stack handlers.
            tiDelete.Clicked += OnToolbarDeleteClicked;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so the page shows fresh data each time it comes back into
            // view.
            LoadWorkList();
        }

        private async void OnToolbarDeleteClicked(object sender, EventArgs e)
        {
            bool confirmDelete =
                await DisplayAlert("Supprimer la liste ?", "Voulez-vous vraiment supprimer cette liste ?",
                    "Valider", "Annuler");

            if (confirmDelete)
            {
                _workListManager
                    .DeleteWorkList(_workListId)
                    .SubscribeOn(RxApp.TaskpoolScheduler)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async (rowId) => { await Navigation.PopAsync(); },
                        (throwable) =>
                        {
                            DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                            DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                        })
                    .DisposeWith(disposables);
            }
        }

        private void LoadWorkList()
        {
            _workListManager
                .LoadWorkList(_workListId)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(workListEntity => { PrepareUI(workListEntity); },
                    throwable =>
                    {
                        DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                        DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                    })
                .DisposeWith(disposables);
        }

        private void PrepareUI(WorkListEntity workListEntity)
        {
            Title = workListEntity.Name;
            authorName.Text = workListEntity.Author;
            createdDate.Text = $"Créée le {workListEntity.CreatedDate}";
            description.Text = workListEntity.Description;

            // The loader stays visible until the Finally below runs.
            loader.IsVisible = true;

            // This list is shared by both Select stages. Both run after ObserveOn, so it is built
            // on the main thread.
            var listeItemsDisplay = new List<ElementWorkListDisplay>();

            _workListManager
                .LoadAllElementsWorkList(workListEntity.Id)
                .SelectMany(elementsWorkList => elementsWorkList)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(element =>
                {
                    // First pass: only elements without a parent get a row, each starting with
                    // empty value text.
                    if (element.IdParent == null)
                    {
                        var displayElement = new ElementWorkListDisplay(element.Label, false,
                            element.Id, false, "");
                        listeItemsDisplay.Add(displayElement);
                    }

                    return element;
                })
                .ToList()
                .SelectMany(elementsWorkList => elementsWorkList)
                .Select(element =>
                {
                    // The earlier ToList waits for every element, so all parent rows exist before
                    // any child is attached. A child whose parent has no row adds nothing. For
                    // example, parent P with children A then B gives P's row the text "A - B".
                    if (element.IdParent != null && listeItemsDisplay.Count != 0)
                    {
                        for (var i = 0; i < listeItemsDisplay.Count; i++)
                        {
                            if (listeItemsDisplay[i].IdElementWorkList == element.IdParent)
                            {
                                // A separator goes only between labels, never before the first
                                // one.
                                if (listeItemsDisplay[i].LabelValeur.Length != 0)
                                {
                                    listeItemsDisplay[i].LabelValeur += " - ";
                                }

                                listeItemsDisplay[i].LabelValeur += element.Label;
                                // Only the first row with a matching id receives the label.
                                break;
                            }
                        }
                    }

                    return element;
                })
                .ToList()
                .Finally(() =>
                {
                    // Runs after either completion or error, so the loader is always hidden.
                    loader.IsVisible = false;
                })
                .Subscribe(elementsWorkList =>
                {
                    // The built rows are bound here, and the emitted element list itself is not
                    // used.
                    listViewItems.ItemsSource = listeItemsDisplay;
                }, throwable =>
                {
                    DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                    DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                })
                .DisposeWith(disposables);
        }
    }
}
