/*
 * Shows one work list entry as an image, a name, an operator, a creation date and a description.
 * Values come in through bindable properties, and the override copies them into the elements
 * declared in the XAML each time the binding context changes.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Component
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkListCell : ContentView
    {
        /// <summary>
        /// Each property is registered with a null default and no change callback, so setting one
        /// later does not by itself update the elements this class writes to.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(string), typeof(WorkListCell), null, propertyChanged: null);

        public static readonly BindableProperty NameProperty =
            BindableProperty.Create(nameof(Name), typeof(string), typeof(WorkListCell), null, propertyChanged: null);

        public static readonly BindableProperty OperatorProperty =
            BindableProperty.Create(nameof(Operator), typeof(string), typeof(WorkListCell), null, propertyChanged: null);

        public static readonly BindableProperty CreatedDateProperty =
            BindableProperty.Create(nameof(CreatedDate), typeof(DateTime), typeof(WorkListCell), null, propertyChanged: null);

        public static readonly BindableProperty DescriptionProperty =
            BindableProperty.Create(nameof(Description), typeof(string), typeof(WorkListCell), null, propertyChanged: null);

        public string ImageSource
        {
            get => (string) GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public string Name
        {
            get => (string) GetValue(NameProperty);
            set => SetValue(NameProperty, value);
        }

        public string Operator
        {
            get => (string) GetValue(OperatorProperty);
            set => SetValue(OperatorProperty, value);
        }

        public DateTime CreatedDate
        {
            get => (DateTime) GetValue(CreatedDateProperty);
            set => SetValue(CreatedDateProperty, value);
        }
        
        public string Description
        {
            get => (string) GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        /// <summary>
        /// The base call runs first. With a null context the method returns early, and the text
        /// shown before stays in place.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext == null) return;
            image.Source = ImageSource;
            // A null or empty name is shown as an empty label.
            workListName.Text = string.IsNullOrEmpty(Name) ? "" : Name;
            operatorName.Text = string.IsNullOrEmpty(Operator) ? "" : Operator;
            // The date uses DateTime's default string for the current culture after the fixed
            // prefix.
            date.Text = $"Créée le {CreatedDate}";
            workListDescription.Text = string.IsNullOrEmpty(Description) ? "" : Description;
        }
        
        /// <summary>
        /// InitializeComponent builds the named elements that OnBindingContextChanged writes to.
        /// </summary>
        public WorkListCell()
        {
            InitializeComponent();
        }
    }
}
