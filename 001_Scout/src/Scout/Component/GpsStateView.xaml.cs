/*
 * Shows GPS reception state as an icon and a French label, both set by passing a GpsStatus to
 * Update once the XAML-built view exists.
 */
using Scout.Core.Location;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Scout.Component
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GpsStateView : ContentView
    {
        public GpsStateView ()
        {
            // Loads the compiled XAML, which creates the gpsImage and gpsLabel fields that Update
            // writes to.
            InitializeComponent();
        }

        public void Update(GpsStatus gpsStatus)
        {
            // There is no default case, so a value outside these five leaves the previous image
            // and text in place.
            switch (gpsStatus)
            {
                case GpsStatus.ACCURACY_HIGH:
                    gpsImage.Source = "gps_green";
                    gpsLabel.Text = "Réception GPS OK";
                    break;
                case GpsStatus.ACCURACY_LOW:
                    gpsImage.Source = "gps_orange";
                    gpsLabel.Text = "Réception GPS insuffisante";
                    break;
                case GpsStatus.NO_POSITION:
                    gpsImage.Source = "gps_red";
                    gpsLabel.Text = "Réception GPS perdue";
                    break;
                case GpsStatus.NOT_GRANTED:
                    // Refused permission and disabled GPS share the transparent icon; only the
                    // label tells them apart.
                    gpsImage.Source = "gps_transparent";
                    gpsLabel.Text = "Permission refusée";
                    break;
                case GpsStatus.DISABLED:
                    gpsImage.Source = "gps_transparent";
                    gpsLabel.Text = "GPS inactif";
                    break;
            }
        }
    }
}
