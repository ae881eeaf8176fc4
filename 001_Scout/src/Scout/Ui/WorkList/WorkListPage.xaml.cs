/*
 * Lists the stored work lists, shows an empty view with an info button when there are none, and
 * imports new work lists from a JSON file the user picks. Each time the page appears it reloads
 * the list. An import reads and parses the file, refuses a name that already exists, creates the
 * work list, then its elements and their sub-elements, and reloads. Every subscription is added to
 * the shared disposables so it is tied to the page.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.FilePicker;
using Newtonsoft.Json;
using Plugin.FilePicker.Abstractions;
using ReactiveUI;
using Scout.Core.Firebase;
using Scout.Logic.WorkList;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Text;
using Scout.Component;

namespace Scout.Ui.WorkList
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkListPage : BasePage
    {
        private readonly WorkListManager _workListManager = new WorkListManager();

        public WorkListPage()
        {
            InitializeComponent();

            // An empty back-button title means pages pushed from here show no text next to their
            // back arrow.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Title = "Liste métiers";

            btnAddWorkList.Clicked += BtnAddWorkList_Clicked;
            btnMoreInfos.Clicked += BtnMoreInfos_Clicked;
            listViewWorkList.ItemSelected += ListViewWorkList_ItemSelected;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloading on every appearance means imports or changes made on pushed pages show up
            // on return.
            LoadData();
        }

        private void LoadData()
        {
            // Loading runs on the task pool, but results are observed on the main thread because
            // the callbacks change views.
            _workListManager.LoadAllWorkList()
            .SubscribeOn(RxApp.TaskpoolScheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(workLists =>
            {
                // The empty view and the list are shown or hidden as a pair, so only one of them
                // is visible at a time.
                if (workLists.Count == 0)
                {
                    emptyView.IsVisible = true;
                    btnMoreInfos.IsVisible = true;
                    listViewWorkList.IsVisible = false;
                }
                else
                {
                    listViewWorkList.ItemsSource = workLists;
                    emptyView.IsVisible = false;
                    btnMoreInfos.IsVisible = false;
                    listViewWorkList.IsVisible = true;
                }
            }, throwable =>
            {
                DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
            })
            .DisposeWith(disposables);
        }

        private async void ListViewWorkList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is WorkListEntity workList)
            {
                // Clearing the selection lets the same row be tapped again. The null selection
                // this raises fails the type check above and is ignored.
                listViewWorkList.SelectedItem = null;
                await Navigation.PushAsync(new DetailsWorkListPage(workList.Id));
            }
        }

        private async void BtnMoreInfos_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Settings.AboutPage(false));
        }

        private async void BtnAddWorkList_Clicked(object sender, EventArgs e)
        {
            // The catch covers picking, reading and parsing the file. Errors from the later
            // database calls go to the subscription error handlers instead.
            try
            {
                var file = await CrossFilePicker.Current.PickFile();
                // A null file means the user cancelled the picker, so nothing is imported.
                if (file == null)
                {
                    return;
                }

                string json;
                using (var streamReader = new System.IO.StreamReader(file.FilePath, Encoding.UTF8))
                {
                    json = streamReader.ReadToEnd();
                }
                // An empty file gives no work list and is refused like any other unreadable file.
                var workListJSON = JsonConvert.DeserializeObject<WorkListJSON>(json)
                    ?? throw new JsonSerializationException("The file holds no work list.");

                _workListManager.LoadAllWorkList()
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async workLists =>
                {
                    // Names are compared with exact, case-sensitive equality, so "Chantier" and
                    // "chantier" both pass.
                    foreach (var workList in workLists)
                    {
                        if (workList.Name == workListJSON.Name)
                        {
                            await DisplayAlert("Erreur", "Une liste métier avec le même nom existe déjà, impossible d'effectuer l'ajout.", null, "OK");
                            return;
                        }
                    }

                    // Element creation is started in Do, which runs before the subscriber's
                    // LoadData for the same value.
                    _workListManager.CreateWorkList(workListJSON)
                        .SubscribeOn(RxApp.TaskpoolScheduler)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Do(idWorklist =>
                        {
                            foreach (var element in workListJSON.ListeElementWorkList)
                            {
                                bool hasSubElements = false;
                                // hasSubElements is true only for a non-null, non-empty
                                // sub-element list, for example three sub-elements give true and
                                // an empty list gives false.
                                if (element.ListeSousElements != null && element.ListeSousElements.Count > 0)
                                {
                                    hasSubElements = true;
                                }

                                // Top-level elements get a null parent id. The ids come from the
                                // parsed file rather than from the id returned by CreateWorkList.
                                _workListManager.CreateElementWorkList(workListJSON.Id, element.IdElement, null, element.Label, element.Type, hasSubElements, element.Position)
                                        .Subscribe(idElementWorkList =>
                                        {
                                            // Sub-elements are only created when the returned id
                                            // matches the element's id from the file and the
                                            // element has sub-elements.
                                            if (idElementWorkList == element.IdElement && hasSubElements)
                                            {
                                                foreach (var sElt in element.ListeSousElements)
                                                {
                                                    // Each sub-element takes its parent's file id and is
                                                    // created with no sub-elements of its own, so
                                                    // nesting stops at two levels.
                                                    _workListManager.CreateElementWorkList(workListJSON.Id, sElt.IdElement, element.IdElement, sElt.Label, sElt.Type, false, sElt.Position);
                                                }
                                            }
                                        }).DisposeWith(disposables);
                            }
                        })
                        .Subscribe(_ => LoadData(), throwable =>
                        {
                            DependencyService.Get<ICrashlyticsHelper>().TrackException(throwable);
                            DisplayAlert(AppInfo.Name, throwable.Message, "Ok");
                        }).DisposeWith(disposables);

                }).DisposeWith(disposables);
            }
            catch (Exception ex)
            {
                DependencyService.Get<ICrashlyticsHelper>().TrackException(ex);
                await DisplayAlert(AppInfo.Name, ex.Message, "Ok");
            }
        }
    }
}
