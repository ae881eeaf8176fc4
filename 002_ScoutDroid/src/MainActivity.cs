/*
 * Starts the Android app. OnCreate first initializes the current-activity plugin, then
 * Xamarin.Essentials and then Xamarin.Forms. It then registers the Android implementations of the
 * Core helper interfaces with DependencyService. Only after that does it load the shared App, so
 * the registrations already exist while App is built. The assembly attributes send every Forms
 * Editor and ListView to the custom renderers.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Plugin.CurrentActivity;
using Scout.Core.Audio;
using Scout.Core.Compass;
using Scout.Core.File;
using Scout.Core.Firebase;
using Scout.Core.Itinerary;
using Scout.Core.Settings;
using Scout.Droid.CustomRenderers;
using Scout.Droid.DependencyServices;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(Editor), typeof(CustomEditorRenderer))]
[assembly: ExportRenderer(typeof(ListView), typeof(CustomListViewRenderer))]

namespace Scout.Droid
{
    /// <summary>
    /// Listing ScreenSize and Orientation stops Android from recreating the activity on rotation,
    /// so OnCreate and LoadApplication do not run again when the device turns.
    /// </summary>
    [Activity(Label = "Scout", Icon = "@drawable/logo_scout_small", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Platform.Android.Forms.Init(this, savedInstanceState);

            DependencyService.Register<IFileHelper, FileHelper>();
            DependencyService.Register<IAudioHelper, AudioHelper>();
            DependencyService.Register<ICompassHelper, CompassHelper>();
            DependencyService.Register<ICrashlyticsHelper, CrashlyticsHelper>();
            DependencyService.Register<ISettingsHelper, SettingsHelper>();
            DependencyService.Register<IItineraryHelper, ItineraryHelper>();

            LoadApplication(new App());
        }
    }
}
