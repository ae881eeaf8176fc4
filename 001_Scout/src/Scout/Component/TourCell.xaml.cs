namespace Scout.Component {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class TourCell : global::Xamarin.Forms.ContentView {

        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create("ImageSource", typeof(string), typeof(TourCell), default(string), BindingMode.OneWay, null, null, null, null, null);
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(TourCell), default(string), BindingMode.OneWay, null, null, null, null, null);
        public static readonly BindableProperty OperatorProperty = BindableProperty.Create("Operator", typeof(string), typeof(TourCell), default(string), BindingMode.OneWay, null, null, null, null, null);
        public static readonly BindableProperty CreatedDateProperty = BindableProperty.Create("CreatedDate", typeof(System.DateTime), typeof(TourCell), default(System.DateTime), BindingMode.OneWay, null, null, null, null, null);
        public static readonly BindableProperty UpdatedDateProperty = BindableProperty.Create("UpdatedDate", typeof(System.DateTime), typeof(TourCell), default(System.DateTime), BindingMode.OneWay, null, null, null, null, null);

        public TourCell() {
            InitializeComponent();
        }

        public string ImageSource {
            get {
                return ((string)(GetValue(TourCell.ImageSourceProperty)));
            }
            set {
                SetValue(TourCell.ImageSourceProperty, value);
            }
        }
        
        public string Name {
            get {
                return ((string)(GetValue(TourCell.NameProperty)));
            }
            set {
                SetValue(TourCell.NameProperty, value);
            }
        }

        public string Operator {
            get {
                return ((string)(GetValue(TourCell.OperatorProperty)));
            }
            set {
                SetValue(TourCell.OperatorProperty, value);
            }
        }
    
        public System.DateTime CreatedDate
        {
            get
            {
                return ((System.DateTime)(GetValue(TourCell.CreatedDateProperty)));
            }
            set
            {
                SetValue(TourCell.CreatedDateProperty, value);
            }
        }

        public System.DateTime UpdatedDate
        {
            get
            {
                return ((System.DateTime)(GetValue(TourCell.UpdatedDateProperty)));
            }
            set
            {
                SetValue(TourCell.UpdatedDateProperty, value);
            }
        }

        /// <summary>
        /// The labels are filled only here, when the binding context changes. The properties have
        /// no change callbacks, so later changes to them never reach the labels. With a null
        /// context the previous texts stay.
        /// </summary>
        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            if ((this.BindingContext != null)) {
                // The string becomes an image through ImageSource's implicit conversion from
                // string.
                this.image.Source = ((Xamarin.Forms.ImageSource)(this.ImageSource));
                // A null or empty value falls back to the placeholder text.
                this.tourName.Text = (string.IsNullOrEmpty(this.Name) ? "Visite" : this.Name);
                this.operatorName.Text = (string.IsNullOrEmpty(this.Operator) ? "Nom de l'opérateur" : this.Operator);
                // UpdatedDate defaults to DateTime.MinValue, so an unset value means the visit was
                // never changed, and the creation date is shown instead. If CreatedDate is also
                // unset, MinValue itself is shown.
                if (UpdatedDate != System.DateTime.MinValue)
                {
                    // The date uses DateTime's default formatting in the current culture, time
                    // included.
                    this.date.Text = $"Dernière modif. {this.UpdatedDate}";
                }
                else
                {
                    this.date.Text = $"Créée le {this.CreatedDate}";
                }
            }
        }
    }
}
