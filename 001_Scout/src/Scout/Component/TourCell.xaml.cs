/*
 * Shows a tour summary in Xamarin.Forms: an image, a name, an operator and one date line. Five
 * bindable properties hold the values. OnBindingContextChanged copies them into the named child
 * controls, choosing fallback text and which date to show.
 */
using System;
using Xamarin.Forms;

namespace Scout.Component {
    public partial class TourCell : ContentView {

        /// <summary>
        /// Each property defaults to null or DateTime.MinValue and registers no change callback, so
        /// the controls below are written from them only in OnBindingContextChanged.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(string), typeof(TourCell), default(string));
        public static readonly BindableProperty NameProperty = BindableProperty.Create(nameof(Name), typeof(string), typeof(TourCell), default(string));
        public static readonly BindableProperty OperatorProperty = BindableProperty.Create(nameof(Operator), typeof(string), typeof(TourCell), default(string));
        public static readonly BindableProperty CreatedDateProperty = BindableProperty.Create(nameof(CreatedDate), typeof(DateTime), typeof(TourCell), default(DateTime));
        public static readonly BindableProperty UpdatedDateProperty = BindableProperty.Create(nameof(UpdatedDate), typeof(DateTime), typeof(TourCell), default(DateTime));

        public TourCell() {
            InitializeComponent();
        }

        public string ImageSource {
            get {
                return (string)GetValue(ImageSourceProperty);
            }
            set {
                SetValue(ImageSourceProperty, value);
            }
        }
        
        public string Name {
            get {
                return (string)GetValue(NameProperty);
            }
            set {
                SetValue(NameProperty, value);
            }
        }

        public string Operator {
            get {
                return (string)GetValue(OperatorProperty);
            }
            set {
                SetValue(OperatorProperty, value);
            }
        }
    
        public DateTime CreatedDate
        {
            get
            {
                return (DateTime)GetValue(CreatedDateProperty);
            }
            set
            {
                SetValue(CreatedDateProperty, value);
            }
        }

        public DateTime UpdatedDate
        {
            get
            {
                return (DateTime)GetValue(UpdatedDateProperty);
            }
            set
            {
                SetValue(UpdatedDateProperty, value);
            }
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // A null context skips the copy, so the controls keep whatever they showed before.
            if (BindingContext != null) {
                // The string is passed to the Source property unchanged, whether it is null, empty
                // or a path.
                image.Source = ImageSource;
                // A null or empty Name shows the fixed placeholder; Operator below falls back the
                // same way.
                tourName.Text = string.IsNullOrEmpty(Name) ? "Visite" : Name;
                operatorName.Text = string.IsNullOrEmpty(Operator) ? "Nom de l'opérateur" : Operator;
                // MinValue is the property default, so it marks an UpdatedDate that was never set;
                // in that case, e.g. CreatedDate set and UpdatedDate untouched, the creation line
                // is shown instead.
                if (UpdatedDate != DateTime.MinValue)
                {
                    // The date is interpolated with DateTime's default ToString, so its format
                    // follows the current culture.
                    date.Text = $"Dernière modif. {UpdatedDate}";
                }
                else
                {
                    date.Text = $"Créée le {CreatedDate}";
                }
            }
        }
    }
}
