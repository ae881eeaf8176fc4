/*
 * A work-list row that shows a label, a value text, an optional checkbox and an optional button
 * for viewing sub-items. Values arrive through bindable properties and are copied into the XAML
 * controls when the binding context is set. Later changes reach the controls only for the value
 * text and the checked state. Ticking the box, directly or by tapping the row's grid, writes the
 * state back into IsChecked and raises OnCheckStateChanged. The button raises
 * OnClickBtnVoirSousItem.
 */
using System;
using Xamarin.Forms;

namespace Scout.Component
{
    public partial class ElementWorkListCell : ContentView
    {
        public event EventHandler OnClickBtnVoirSousItem;
        public event EventHandler OnCheckStateChanged;

        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(ElementWorkListCell),
            default(string));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly BindableProperty LabelValeurProperty =
            BindableProperty.Create(nameof(LabelValeur), typeof(string), typeof(ElementWorkListCell),
            default(string));

        public string LabelValeur
        {
            get { return (string)GetValue(LabelValeurProperty); }
            set { SetValue(LabelValeurProperty, value); }
        }

        public static readonly BindableProperty IdElementWorkListProperty =
            BindableProperty.Create(nameof(IdElementWorkList), typeof(string), typeof(ElementWorkListCell),
            default(string));

        public string IdElementWorkList
        {
            get { return (string)GetValue(IdElementWorkListProperty); }
            set { SetValue(IdElementWorkListProperty, value); }
        }

        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ElementWorkListCell), default(bool));

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public static readonly BindableProperty HasSubItemsProperty =
            BindableProperty.Create(nameof(HasSubItems), typeof(bool), typeof(ElementWorkListCell), default(bool));

        public bool HasSubItems
        {
            get { return (bool)GetValue(HasSubItemsProperty); }
            set { SetValue(HasSubItemsProperty, value); }
        }

        /// <summary>
        /// A plain property, not bindable, so it is read only when the binding context changes and
        /// on each tap; changing it later does not show or hide the checkbox.
        /// </summary>
        public bool CanCheck { get; set; }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only the value text and the checked state follow later changes; the main label and
            // the button's visibility are refreshed only in OnBindingContextChanged.
            if (propertyName == LabelValeurProperty.PropertyName)
            {
                labelValuesSubItems.Text = string.IsNullOrEmpty(LabelValeur) ? "" : LabelValeur;
            }
            else if (propertyName == IsCheckedProperty.PropertyName)
            {
                // A code change to the checkbox also raises CheckedChanged, which writes the same
                // value back into IsChecked and raises OnCheckStateChanged.
                checkBoxItem.IsChecked = IsChecked;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // A null context leaves the controls showing whatever the previous binding put there.
            if (BindingContext != null)
            {
                labelElement.Text = string.IsNullOrEmpty(Label) ? "" : Label;
                labelValuesSubItems.Text = string.IsNullOrEmpty(LabelValeur) ? "" : LabelValeur;
                checkBoxItem.IsVisible = CanCheck;
                if (CanCheck)
                {
                    checkBoxItem.IsChecked = IsChecked;
                }
                btnVoirSousItems.IsVisible = HasSubItems;
                if (HasSubItems)
                {
                    // Removing the handler first keeps it attached once when the binding context
                    // is set again, as happens when a row is reused; removing a handler that was
                    // never attached does nothing.
                    btnVoirSousItems.Clicked -= BtnVoirSousItems_Clicked;
                    btnVoirSousItems.Clicked += BtnVoirSousItems_Clicked;
                }
            }
        }

        private void BtnVoirSousItems_Clicked(object sender, EventArgs e)
        {
            OnClickBtnVoirSousItem?.Invoke(this, EventArgs.Empty);
        }

        public ElementWorkListCell()
        {
            InitializeComponent();
            checkBoxItem.CheckedChanged += CheckBoxItem_CheckedChanged;
            grilleLabelCheckBox.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnGrilleLabelCheckBoxClicked())
            });
        }

        private void CheckBoxItem_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Keeps the bindable property in step with the control so that bindings on IsChecked
            // see what the user ticked.
            IsChecked = e.Value;
            OnCheckStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnGrilleLabelCheckBoxClicked()
        {
            // A row whose checkbox is hidden cannot be ticked.
            if (!CanCheck)
            {
                return;
            }
            // Inverting the control, rather than IsChecked, sends the tap through
            // CheckBoxItem_CheckedChanged, so it updates the property and raises the same event as
            // a direct tick.
            bool isChecked = checkBoxItem.IsChecked;
            checkBoxItem.IsChecked = !isChecked;
        }
    }
}
