/*
 * Exposes the device's location services as one shared instance with observable and task-based
 * queries. GetLocation returns a single best-accuracy fix, and GetGpsStatus turns one location
 * attempt into a GpsStatus value. IsGpsEnabled probes whether location is switched on.
 * IsLocationPermissionGranted checks the always-on location permission and requests it if needed.
 * Most Xamarin.Essentials failures are mapped to values here, so callers usually get a result
 * rather than an exception.
 */
using Plugin.Geolocator.Abstractions;
using Scout.Logic.Itinerary;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static Plugin.Geolocator.CrossGeolocator;
using static ReactiveUI.RxApp;

namespace Scout.Core.Location
{
    /// <summary>
    /// Location manager
    /// </summary>
    public sealed class LocationManager
    {
        private LocationManager()
        {
        }

        private static readonly Lazy<LocationManager> lazy =
            new Lazy<LocationManager>(() => new LocationManager());


        public static LocationManager Instance { get { return lazy.Value; } }


        private readonly GeolocationRequest config = new GeolocationRequest
        { DesiredAccuracy = GeolocationAccuracy.Best };

        public IObservable<Xamarin.Essentials.Location> GetLocation()
        {
            // ToObservable wraps the task, so the observable emits the one location the task
            // returns and completes. The request starts when this method is called, not on
            // subscribe.
            return Xamarin.Essentials.Geolocation.GetLocationAsync(config).ToObservable();
        }
        public IObservable<GpsStatus> GetGpsStatus()
        {
            // Each subscription starts its own location attempt, and EmitGpsStatus sends one
            // status and then completes.
            return Observable.Create((IObserver<GpsStatus> emitter) => EmitGpsStatus(emitter));
        }
        async Task EmitGpsStatus(IObserver<GpsStatus> emitter)
        {
            try
            {
                // A fix that takes longer than 5 seconds raises a TimeoutException, which the
                // general catch turns into NO_POSITION.
                Xamarin.Essentials.Location location = await Xamarin.Essentials.Geolocation.GetLocationAsync()
                    .ToObservable().Timeout(TimeSpan.FromSeconds(5));
                if (location != null)
                {
                    double? accuracy = location.Accuracy;
                    if (accuracy != null)
                    {
                        // The ACCURACY_HIGH threshold is below 1000 m on iOS and below 500 m elsewhere. For
                        // example, 700 m is ACCURACY_HIGH on iOS but ACCURACY_LOW on Android.
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                        {
                            emitter.OnNext(accuracy < 1000 ? GpsStatus.ACCURACY_HIGH : GpsStatus.ACCURACY_LOW);
                        }
                        else
                        {
                            emitter.OnNext(accuracy < 500 ? GpsStatus.ACCURACY_HIGH : GpsStatus.ACCURACY_LOW);
                        }
                    }
                    else
                    {
                        // A fix with no reported accuracy is treated as low accuracy.
                        emitter.OnNext(GpsStatus.ACCURACY_LOW);
                    }
                }
                else
                {
                    emitter.OnNext(GpsStatus.NO_POSITION);
                }
            }
            catch (PermissionException)
            {
                emitter.OnNext(GpsStatus.NOT_GRANTED);
            }
            catch (FeatureNotEnabledException)
            {
                emitter.OnNext(GpsStatus.DISABLED);
            }
            catch (Exception)
            {
                emitter.OnNext(GpsStatus.NO_POSITION);
            }
            finally
            {
                // Runs on every path, so completion follows whichever status was sent.
                emitter.OnCompleted();
            }
        }

        /// <summary>
        /// Is gps Enabled
        /// </summary>
        /// <returns>boolean</returns>
        public async Task<bool> IsGpsEnabled()
        {

            // The 100 ms timeout keeps the probe short. Only FeatureNotEnabledException yields
            // false; any other failure, such as a timeout or a permission error, yields true.
            try
            {
                await Xamarin.Essentials.Geolocation.GetLocationAsync(
                new GeolocationRequest
                {
                    Timeout = TimeSpan.FromMilliseconds(100)
                });
                return true;
            }
            catch (FeatureNotEnabledException)
            {
                return false;
            }
            catch (Exception)
            {
                //timeout ...
                return true;
            }
        }

        /// <summary>
        /// Get location permission status
        /// </summary>
        /// <returns>boolean</returns>
        public IObservable<bool> IsLocationPermissionGranted()
        {
            return Observable.Create(async (IObserver<bool> emitter) =>
            {
                try
                {
                    var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    // The request dialog is invoked on the main thread, and only when the current
                    // status is not Granted. The emitted value reflects the status after that
                    // request.
                    if (status != PermissionStatus.Granted)
                    {
                        status = await Xamarin.Forms.Device.InvokeOnMainThreadAsync(async () =>
                        {
                            return await Permissions.RequestAsync<Permissions.LocationAlways>();
                        });
                    }
                    emitter.OnNext(status == PermissionStatus.Granted);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Counld'nt get location permission: " + e);
                    // Failures reach subscribers as errors, not as false.
                    emitter.OnError(e);
                }
                finally
                {
                    emitter.OnCompleted();
                }
            }).SubscribeOn(MainThreadScheduler);
        }
    }
}
