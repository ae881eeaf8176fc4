/*
 * Builds the survey form in code: a header, two zero-height toast labels, a GPS state view, then
 * photo, comment, work list, audio and position sections split by one-pixel separators, and a
 * two-button footer, all inside a ScrollView. Optional pieces such as the photo thumbnail, work
 * list and recorded-audio player start hidden. GetStaticResource supplies colours and the font,
 * and small factory methods give matching pieces the same styling.
 */
using System;
using FFImageLoading.Forms;
using Plugin.AudioRecorder;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.Geolocator.Abstractions;
using Plugin.Media.Abstractions;
using Scout.Component;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Ui.Survey
{
    public partial class SurveyFormPage : BasePage
    {
        /// <summary>
        /// Controls kept as fields after InitializeComponent; containers such as the header, footer
        /// and section grids stay local.
        /// </summary>
        private Frame backButton;
        private Label surveyCounter;
        private Label toastReleveEnregistre;
        private Label toastPositionGPSEnregistree;
        private GpsStateView gpsStateView;
        private Grid btnPhoto;
        private Image photoImage;
        private Frame imgContainer;
        private CachedImage imgPhoto;
        private Label photoHint;
        private Image imgArrow;
        private Image commentImage;
        private Editor commentEditor;
        private Grid grilleWorkList;
        private Image worklistImage;
        private Label labelItemsWorkList;
        private BoxView boxViewWorkList;
        private Image audioImage;
        private Frame recordedContainer;
        private Image btnPlayRecord;
        private Slider sliderPlayRecord;
        private Label lblPlayRecord;
        private Image btnDeleteRecord;
        private Label audioHint;
        private Button btnRecord;
        private Image locationImage;
        private Button btnOpenPosition;
        private Button btnUpdatePosition;
        private Button btnNewSurvey;
        private Button btnEndTour;

        public SurveyFormPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// In the photo section the thumbnail frame and hint share column 1, and in the audio
        /// section the player spans the hint and record-button cells, so each pair overlaps when
        /// both are visible.
        /// </summary>
        private void InitializeComponent()
        {
            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            BackgroundColor = GetStaticResource<Color>("ColorWhite");

            string regularFont = GetStaticResource<string>("MyriadProRegular");
            var content = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };

            // Header
            var header = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 60 },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new OnPlatform<GridLength> { iOS = 44, Android = 56 } }
                }
            };

            backButton = new Frame
            {
                Padding = 0,
                BackgroundColor = Color.Transparent,
                Content = new Image
                {
                    Source = "back",
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                }
            };
            Grid.SetColumn(backButton, 0);
            header.Children.Add(backButton);

            var titleLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };
            Grid.SetColumn(titleLayout, 1);
            titleLayout.Children.Add(new Label
            {
                Text = "Nouveau relevé",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("ColorBlack"),
                FontFamily = regularFont
            });
            surveyCounter = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("ColorGreyishTeal"),
                FontFamily = regularFont
            };
            titleLayout.Children.Add(surveyCounter);
            header.Children.Add(titleLayout);
            content.Children.Add(header);

            // Toasts and GPS state
            toastReleveEnregistre = CreateToast("Relevé enregistré", "ColorGreyishTeal", regularFont);
            content.Children.Add(toastReleveEnregistre);
            toastPositionGPSEnregistree = CreateToast("Coordonnées enregistrées", "ColorLightOrange", regularFont);
            content.Children.Add(toastPositionGPSEnregistree);
            gpsStateView = new GpsStateView();
            content.Children.Add(gpsStateView);
            content.Children.Add(CreateSeparator());

            // Photo
            btnPhoto = CreateSectionGrid(60, GridLength.Star, 60, 20);
            btnPhoto.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            photoImage = CreateSectionIcon("photo_grey");
            btnPhoto.Children.Add(photoImage);

            imgPhoto = new CachedImage
            {
                CacheDuration = TimeSpan.Zero,
                FadeAnimationEnabled = false,
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFill,
                HeightRequest = 60,
                WidthRequest = 60,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            imgContainer = new Frame
            {
                CornerRadius = 5,
                IsVisible = false,
                HasShadow = false,
                HeightRequest = 60,
                WidthRequest = 60,
                Padding = 0,
                HorizontalOptions = LayoutOptions.Start,
                IsClippedToBounds = true,
                Content = imgPhoto
            };
            Grid.SetColumn(imgContainer, 1);
            btnPhoto.Children.Add(imgContainer);

            photoHint = new Label
            {
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorBlueyGrey"),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineHeight = 1.5,
                Text = "Ajoutez une photo à votre relevé.\nPensez à garder votre appareil dans la direction de la photo jusqu'à sa validation"
            };
            Grid.SetColumn(photoHint, 1);
            btnPhoto.Children.Add(photoHint);

            imgArrow = new Image
            {
                Source = "arrow_right",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(imgArrow, 2);
            btnPhoto.Children.Add(imgArrow);
            content.Children.Add(btnPhoto);
            content.Children.Add(CreateSeparator());

            // Comment
            var commentGrid = CreateSectionGrid(60, GridLength.Star, 20);
            commentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            commentImage = CreateSectionIcon("comment_grey");
            commentGrid.Children.Add(commentImage);

            commentEditor = new Editor
            {
                AutoSize = EditorAutoSizeOption.TextChanges,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                FontFamily = regularFont,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Editor)),
                TextColor = GetStaticResource<Color>("ColorBlueyGrey"),
                Keyboard = Keyboard.Text,
                Placeholder = "Ajoutez un commentaire à votre relevé"
            };
            Grid.SetColumn(commentEditor, 1);
            commentGrid.Children.Add(commentEditor);
            content.Children.Add(commentGrid);
            content.Children.Add(CreateSeparator());

            // Work list
            grilleWorkList = CreateSectionGrid(60, GridLength.Star, 20);
            grilleWorkList.IsVisible = false;
            grilleWorkList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            worklistImage = CreateSectionIcon("worklist_grey");
            grilleWorkList.Children.Add(worklistImage);

            labelItemsWorkList = new Label
            {
                Text = "Ajoutez des items à votre relevé",
                FontFamily = regularFont,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = GetStaticResource<Color>("ColorBlueyGrey")
            };
            Grid.SetColumn(labelItemsWorkList, 1);
            grilleWorkList.Children.Add(labelItemsWorkList);
            content.Children.Add(grilleWorkList);

            boxViewWorkList = CreateSeparator();
            boxViewWorkList.IsVisible = false;
            content.Children.Add(boxViewWorkList);

            // Audio
            var audioGrid = CreateSectionGrid(60, GridLength.Star, 160, 20);
            audioGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            audioImage = CreateSectionIcon("mic_grey");
            audioGrid.Children.Add(audioImage);

            var playerGrid = new Grid
            {
                Padding = new Thickness(5, 8),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 40 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = 40 }
                }
            };

            btnPlayRecord = new Image { Source = "play_record" };
            Grid.SetColumn(btnPlayRecord, 0);
            playerGrid.Children.Add(btnPlayRecord);

            sliderPlayRecord = new Slider
            {
                IsEnabled = false,
                ThumbImageSource = "slider",
                ThumbColor = GetStaticResource<Color>("ColorGreyishTeal"),
                MinimumTrackColor = GetStaticResource<Color>("ColorGreyishTeal"),
                MaximumTrackColor = GetStaticResource<Color>("ColorBlueyGrey")
            };
            Grid.SetColumn(sliderPlayRecord, 1);
            playerGrid.Children.Add(sliderPlayRecord);

            lblPlayRecord = new Label
            {
                Text = "00:00",
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorBlueyGrey"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(lblPlayRecord, 2);
            playerGrid.Children.Add(lblPlayRecord);

            btnDeleteRecord = new Image { Source = "erase_record" };
            Grid.SetColumn(btnDeleteRecord, 3);
            playerGrid.Children.Add(btnDeleteRecord);

            recordedContainer = new Frame
            {
                HeightRequest = 40,
                CornerRadius = 20,
                HasShadow = false,
                Padding = 0,
                BackgroundColor = GetStaticResource<Color>("ColorVeryLightPink"),
                IsVisible = false,
                Content = playerGrid
            };
            Grid.SetColumn(recordedContainer, 1);
            Grid.SetColumnSpan(recordedContainer, 2);
            audioGrid.Children.Add(recordedContainer);

            audioHint = new Label
            {
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorBlueyGrey"),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineHeight = 1.5,
                Text = "Ajoutez un commentaire\naudio à votre relevé"
            };
            Grid.SetColumn(audioHint, 1);
            audioGrid.Children.Add(audioHint);

            btnRecord = new Button
            {
                Text = "Enregistrer",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                ImageSource = "record",
                ContentLayout = (Button.ButtonContentLayout)new Button.ButtonContentTypeConverter().ConvertFromInvariantString("Right"),
                HeightRequest = 40,
                CornerRadius = 20,
                Padding = new Thickness(10, 0),
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorGreyishTeal"),
                BackgroundColor = GetStaticResource<Color>("ColorVeryLightPink")
            };
            Grid.SetColumn(btnRecord, 2);
            audioGrid.Children.Add(btnRecord);
            content.Children.Add(audioGrid);
            content.Children.Add(CreateSeparator());

            // Position
            var positionGrid = CreateSectionGrid(60, GridLength.Star, 20);
            positionGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });
            positionGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });
            locationImage = CreateSectionIcon("location_green");
            Grid.SetRowSpan(locationImage, 2);
            positionGrid.Children.Add(locationImage);

            btnOpenPosition = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 40,
                CornerRadius = 20,
                Padding = new Thickness(10, 0),
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorWhite"),
                BackgroundColor = GetStaticResource<Color>("ColorBrownishGrey")
            };
            Grid.SetColumn(btnOpenPosition, 1);
            Grid.SetRow(btnOpenPosition, 0);
            positionGrid.Children.Add(btnOpenPosition);

            btnUpdatePosition = new Button
            {
                Text = "Modifier la position GPS du relevé",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 40,
                CornerRadius = 20,
                Padding = new Thickness(10, 0),
                FontFamily = regularFont,
                TextColor = GetStaticResource<Color>("ColorGreyishTeal"),
                BackgroundColor = GetStaticResource<Color>("ColorVeryLightPink")
            };
            Grid.SetColumn(btnUpdatePosition, 1);
            Grid.SetRow(btnUpdatePosition, 1);
            positionGrid.Children.Add(btnUpdatePosition);
            content.Children.Add(positionGrid);
            content.Children.Add(CreateSeparator());

            // Footer
            var footer = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(10, 0),
                BackgroundColor = GetStaticResource<Color>("ColorWhiteGrey"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = 80 }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            btnNewSurvey = CreateFooterButton("NOUVEAU", "ColorDarkSeaGreen", regularFont);
            Grid.SetRow(btnNewSurvey, 1);
            Grid.SetColumn(btnNewSurvey, 0);
            footer.Children.Add(btnNewSurvey);

            btnEndTour = CreateFooterButton("TERMINER", "ColorGreyishTeal", regularFont);
            Grid.SetRow(btnEndTour, 1);
            Grid.SetColumn(btnEndTour, 1);
            footer.Children.Add(btnEndTour);
            content.Children.Add(footer);

            Content = new ScrollView { Content = content };
        }

        private T GetStaticResource<T>(string key)
        {
            // Page resources take precedence over application resources; the null check covers a
            // page without its own dictionary.
            if (Resources != null && Resources.TryGetValue(key, out object value))
            {
                return (T)value;
            }

            // An OnPlatform resource, such as the font, gives its value for this platform.
            var resource = Application.Current.Resources[key];
            // A key missing from the application dictionary makes the indexer throw, and a value
            // of another type fails the cast.
            return resource is OnPlatform<T> onPlatform ? onPlatform : (T)resource;
        }

        private Label CreateToast(string text, string backgroundKey, string fontFamily)
        {
            // HeightRequest 0 keeps the toast collapsed, taking no room in the stack until its
            // height is raised.
            return new Label
            {
                Text = text,
                HeightRequest = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = GetStaticResource<Color>("ColorWhite"),
                BackgroundColor = GetStaticResource<Color>(backgroundKey),
                FontFamily = fontFamily,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
        }

        private BoxView CreateSeparator()
        {
            return new BoxView
            {
                HeightRequest = 1,
                Color = GetStaticResource<Color>("ColorVeryLightPink")
            };
        }

        /// <summary>
        /// Integers convert to absolute GridLength, so (60, Star, 60, 20) gives a 60-unit icon
        /// column, a flexible content column, a 60-unit arrow column and a 20-unit right margin.
        /// </summary>
        private static Grid CreateSectionGrid(params GridLength[] columnWidths)
        {
            var grid = new Grid
            {
                ColumnSpacing = 0,
                Padding = new Thickness(0, 10, 0, 10)
            };
            foreach (var width in columnWidths)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }
            return grid;
        }

        /// <summary>
        /// Column 0 is set here, so callers only add the icon.
        /// </summary>
        private static Image CreateSectionIcon(string source)
        {
            var icon = new Image
            {
                Source = source,
                Margin = new Thickness(0, 5, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 40
            };
            Grid.SetColumn(icon, 0);
            return icon;
        }

        /// <summary>
        /// Start alignment keeps the 40-high button at the top of the footer's 80-high bottom row.
        /// </summary>
        private Button CreateFooterButton(string text, string backgroundKey, string fontFamily)
        {
            return new Button
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = text,
                TextColor = GetStaticResource<Color>("ColorWhite"),
                BackgroundColor = GetStaticResource<Color>(backgroundKey),
                FontFamily = fontFamily,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                HeightRequest = 40,
                CornerRadius = 20
            };
        }
    }
}
