/*
 * Records the device's route while a tour runs. It starts the Geolocator listener, receives each
 * position, keeps the latest accepted one in LastKnownLocation, and saves a point through
 * ItineraryManager at most about once per second. The ids passed to StartListening are held by the
 * single shared instance and stamped on every saved point until StopListening clears them. Saves
 * run on the task pool, and their subscriptions collect in a CompositeDisposable that is emptied
 * when listening stops.
 */
using Plugin.Geolocator.Abstractions;
using Scout.Logic.Itinerary;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Essentials;
using static Plugin.Geolocator.CrossGeolocator;
using static ReactiveUI.RxApp;

namespace Scout.Core.Itinerary
{
    public class ItineraryTracker
    {
        private DateTime savedDate;
        private DateTimeOffset savedTimestamp;

        private ItineraryTracker()
        {
        }

        /// <summary>
        /// Lazy builds the one instance on first access to Instance, and the private constructor
        /// prevents any other instance being created.
        /// </summary>
        private static readonly Lazy<ItineraryTracker> lazy = new Lazy<ItineraryTracker>(() => new ItineraryTracker());
        public static ItineraryTracker Instance { get { return lazy.Value; } }


        private readonly double DESIRED_ACCURACY = 10;
        private string ItineraryId { get; set; }
        private string TourId { get; set; }
        public Xamarin.Essentials.Location LastKnownLocation { get; private set; }

        /// <summary>
        /// Start a listener to save location in database
        /// </summary>
        public async void StartListening(string itineraryId, string tourId)
        {
            // A second start while already listening is ignored, ids included, so the ids from the
            // first call stay in use.
            if (Current.IsListening)
                return;

            ItineraryId = itineraryId;
            TourId = tourId;
            Current.DesiredAccuracy = DESIRED_ACCURACY;
            try
            {
                // Zero minimum time and distance ask for every update. The handler is attached
                // only after this call succeeds, so a failed start leaves no handler behind.
                await Current.StartListeningAsync(TimeSpan.FromMilliseconds(0), 0, true, new ListenerSettings
                {
                    ActivityType = ActivityType.Other,
                    AllowBackgroundUpdates = true,
                    DeferLocationUpdates = true,
                    DeferralDistanceMeters = 0,
                    DeferralTime = TimeSpan.FromSeconds(1),
                    PauseLocationUpdatesAutomatically = false,
                    ListenForSignificantChanges = false
                });
                Current.PositionChanged += OnPositionReceived;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error on start listening: {ex}");
            }
        }

        private readonly ItineraryManager itineraryManager = new ItineraryManager();
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        private void OnPositionReceived(object sender, PositionEventArgs e)
        {
            // Off iOS a fix is used only when its accuracy is 10 m or better, so a 15 m fix is
            // dropped. On iOS every fix passes.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS || e.Position.Accuracy <= DESIRED_ACCURACY)
            {
                LastKnownLocation = new Xamarin.Essentials.Location()
                { Latitude = e.Position.Latitude, Longitude = e.Position.Longitude, Altitude = e.Position.Altitude };
                DateTime now = DateTime.Now;
                // Throttles saves. savedDate starts at DateTime.MinValue, so the first fix is
                // saved. Fixes arriving 0.4 s and 1.2 s after it give one skip and then one save.
                // A fix repeating the last saved timestamp is also skipped.
                if (Math.Abs((savedDate - now).TotalSeconds) >= 1 && savedTimestamp != e.Position.Timestamp)
                {
                    System.Console.WriteLine($"Location from geolocat : {e.Position.Latitude}, {e.Position.Longitude}, {e.Position.Timestamp}");
                    savedDate = now;
                    savedTimestamp = e.Position.Timestamp;

                    itineraryManager.CreateItinerary(ItineraryId, TourId, savedDate, e.Position)
                                 .SubscribeOn(TaskpoolScheduler)
                                 .Subscribe(_ => { },
                                            (Exception throwable) =>
                                                System.Console.WriteLine($"Error on create itinerary: {throwable}")
                                 ).DisposeWith(disposables);
                }
            }
        }

        /// <summary>
        /// Stop location listener
        /// </summary>
        public async void StopListening()
        {
            if (!Current.IsListening)
                return;

            System.Console.WriteLine("Stoping positions listening");

            // Removed first, so no fix is saved without ids and a later start adds it only once.
            Current.PositionChanged -= OnPositionReceived;
            ItineraryId = null;
            TourId = null;
            await Current.StopListeningAsync();
            // Disposes the save subscriptions gathered during this session, which otherwise keep
            // growing with every saved point.
            disposables.Clear();
        }

        ~ItineraryTracker()
        {
            disposables.Clear();
        }
    }
}
