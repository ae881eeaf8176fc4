/*
 * Shows one level of a work list tree as a checkable list and records the user's ticks. When the
 * page appears, it loads the child elements of its parent id in the background and binds them
 * once. It then ticks the rows stored as checked and gives each row a text built from its own
 * stored sub-element values. Check toggles collect in a pending map from id to value. That map is
 * saved before the page leaves by back, or before it opens a nested page for a sub-item. Nested
 * pages are new instances of this same page, so the tree is walked by stacking modals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Scout.Component;
using Scout.Logic.WorkList;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Scout.Ui.Survey
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyWorkListItemPage : BasePage
    {
        private readonly string _workListId;
        private readonly string _idElementParent;
        /// <summary>
        /// Maps element ids to labels and is used for the title and to turn stored sub-element ids
        /// into text; it is passed unchanged to nested pages.
        /// </summary>
        private readonly Dictionary<string, string> _dictionary_IdElement_LabelElement;
        /// <summary>
        /// Pending changes not yet saved: element id to the string form of its checked state, such
        /// as "True" or "False".
        /// </summary>
        private Dictionary<string, string> _dico_idElement_NewValue;
        private WorkListManager _workListManager;
        /// <summary>
        /// Rows bound to the list view; they are filled once and afterwards only updated in place.
        /// </summary>
        private ObservableCollection<ElementWorkListDisplay> _listeItemsAffiches;

        /// <summary>
        /// Invoked after the pending changes are saved on back, just before this page is popped.
        /// </summary>
        public Action Dismiss { get; set; }

        public SurveyWorkListItemPage(string workListId, string idElementParent, Dictionary<string, string> dictionary_IdElement_LabelElement)
        {
            _workListManager = new WorkListManager();
            _workListId = workListId;
            _idElementParent = idElementParent;
            _dictionary_IdElement_LabelElement = dictionary_IdElement_LabelElement;
            _dico_idElement_NewValue = new Dictionary<string, string>();
            _listeItemsAffiches = new ObservableCollection<ElementWorkListDisplay>();

            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            backButton.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command(() => OnBackButtonPressed())
            });

            listViewWorkList.ItemSelected += ListViewWorkList_ItemSelected;

            // With no parent id, or a parent whose label is unknown, the title keeps its XAML
            // value.
            if (idElementParent != null && dictionary_IdElement_LabelElement.ContainsKey(idElementParent))
            {
                labelTitre.Text = dictionary_IdElement_LabelElement[idElementParent];
            }
        }

        private void ListViewWorkList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection keeps rows from staying highlighted, since taps act through
            // the cell's own controls.
            listViewWorkList.SelectedItem = null;
        }

        void ChargerElements()
        {
            if (_listeItemsAffiches == null)
            {
                _listeItemsAffiches = new ObservableCollection<ElementWorkListDisplay>();
            }

            // Elements load on the task pool and arrive on the main thread, so rows are added to
            // the bound collection on the UI thread; ToList waits for the whole sequence before
            // binding and refreshing.
            _workListManager.LoadElementsWorkList(_workListId, _idElementParent)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(elements => elements)
                .Select(element => {
                    // Each row starts unchecked with an empty value text, and RafraichirElements
                    // sets both afterwards.
                    var item = new ElementWorkListDisplay(element.Label, false, element.Id, element.HasChildren, "");
                    _listeItemsAffiches.Add(item);
                    return element;
                })
                .ToList()
                .Subscribe(_ =>
                {
                    //Ajoute une fois les éléments de la liste
                    if (listViewWorkList.ItemsSource == null)
                    {
                        listViewWorkList.ItemsSource = _listeItemsAffiches;
                    }

                    //Va chercher les valeurs stockées en base et rafraichie les éléments checkés
                    RafraichirElements();
                })
                .DisposeWith(disposables);

        }

        public void RafraichirElements()
        {
            // Reads the stored values for this level and ticks matching rows; only the exact
            // string "True" sets a box, and no box is unticked here.
            _workListManager.LoadValuesElementsWorkList(_idElementParent)
            .SubscribeOn(RxApp.TaskpoolScheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SelectMany(valuesElement => valuesElement)
            .Select(valueElement => {

                foreach (ElementWorkListDisplay elementDisplay in _listeItemsAffiches)
                {
                    if (valueElement.IdElement == elementDisplay.IdElementWorkList)
                    {
                        if (valueElement.Value == true.ToString())
                        {
                            elementDisplay.IsChecked = true;
                        }
                    }
                }
 
                return valueElement;
            })
            .ToList()
            .Subscribe(c =>
            {
                // After ticking, each row gets a text that joins the labels of its stored
                // sub-element values with " - ", so labels A and B give "A - B".
                foreach(ElementWorkListDisplay elementDisplay in _listeItemsAffiches)
                {
                    string chaineValeursSousElementsSelectionnes = "";

                    _workListManager.LoadValuesElementsWorkList(elementDisplay.IdElementWorkList)
                    .SelectMany(valuesElement => { 
                        return valuesElement; 
                    })
                    .Select(valueElement => {

                        if (chaineValeursSousElementsSelectionnes.Length != 0)
                        {
                            chaineValeursSousElementsSelectionnes += " - ";
                        }

                        // An id missing from the label map throws KeyNotFoundException here.
                        chaineValeursSousElementsSelectionnes += _dictionary_IdElement_LabelElement[valueElement.IdElement];

                        return valueElement;
                    })
                    .ToList()
                    .Subscribe(_ =>
                    {
                        elementDisplay.LabelValeur = chaineValeursSousElementsSelectionnes;
                        // The pending map is replaced with an empty one each time a row's text is
                        // set.
                        _dico_idElement_NewValue = new Dictionary<string, string>();
                    });
                }
            }); 
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A null source means this is the first appearance; on later ones the rows already
            // exist and only their values are reloaded.
            if (listViewWorkList.ItemsSource == null)
            {
                ChargerElements();
            }
            else
            {
                RafraichirElements();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Finish();
            // Returning true stops the default back navigation, so the page is popped only after
            // the save completes.
            return true;
        }

        private void Finish()
        {
            _workListManager.SaveChangeValuesElementWorkList(_idElementParent, _dico_idElement_NewValue)
                .SubscribeOn(RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async _ =>
                {
                    Dismiss?.Invoke();
                    await Navigation.PopModalAsync();
                });
        }

        void ItemWorkListCell_OnClickBtnVoirSousItem(object sender, EventArgs e)
        {
            var elementWorkListCell = sender as ElementWorkListCell;
            if (elementWorkListCell != null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The pending changes of this level are saved before the nested page for the
                    // tapped item opens, but the map is not cleared here.
                    _workListManager.SaveChangeValuesElementWorkList(_idElementParent, _dico_idElement_NewValue)
                        .SubscribeOn(RxApp.TaskpoolScheduler)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(async _ =>
                        {
                            await Navigation.PushModalAsync(new SurveyWorkListItemPage(_workListId, elementWorkListCell.IdElementWorkList, _dictionary_IdElement_LabelElement));
                        });
                });
            }
        }

        void ItemWorkListCell_OnCheckStateChanged(object sender, EventArgs e)
        {
            var elementWorkListCell = sender as ElementWorkListCell;
            if (elementWorkListCell != null)
            {
                // Upsert keeps only the latest toggle per id; checking and then unchecking a row
                // stores "False".
                if (_dico_idElement_NewValue.ContainsKey(elementWorkListCell.IdElementWorkList))
                {
                    _dico_idElement_NewValue[elementWorkListCell.IdElementWorkList] = elementWorkListCell.IsChecked.ToString();
                }
                else
                {
                    _dico_idElement_NewValue.Add(elementWorkListCell.IdElementWorkList, elementWorkListCell.IsChecked.ToString());
                }
            }
        }
    }
}
