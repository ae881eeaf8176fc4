/*
 * Keeps the latest magnetic heading from the device compass in one shared, lazily created
 * instance. The instance subscribes to readings when it is first used. StartListening and
 * StopListening only turn monitoring on or off, and they check IsMonitoring first, so repeated
 * calls do nothing more. LastKnownDirection stays null until the first reading, and it keeps its
 * last value after stopping.
 */
using System;
using Xamarin.Essentials;

namespace Scout.Core.Compass
{
    public sealed class CompassTracker
    {
        private static readonly Lazy<CompassTracker> lazy 
            = new Lazy<CompassTracker>(() =>  new CompassTracker());

        public static CompassTracker Instance => lazy.Value;

        private CompassTracker()
        {
            // Subscribed once for the instance's lifetime and never removed. Stopping the compass
            // only stops the readings.
            Xamarin.Essentials.Compass.ReadingChanged += OnDirectionReceived;
        }

        public double? LastKnownDirection { get; private set; }

        public void StartListening()
        {
            try
            {
                Console.WriteLine("Starting directions listening");
                if (!Xamarin.Essentials.Compass.IsMonitoring)
                {
                    // Uses the fastest rate with the low-pass filter on, which smooths the heading
                    // values.
                    Xamarin.Essentials.Compass.Start(SensorSpeed.Fastest, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error on starting compass {ex}");
            }
        }

        void OnDirectionReceived(object sender, CompassChangedEventArgs e)
        {
            LastKnownDirection = e.Reading.HeadingMagneticNorth;
        }

        public void StopListening()
        {
            try
            {
                Console.WriteLine("Stoping directions listening");
                if (Xamarin.Essentials.Compass.IsMonitoring)
                {
                    Xamarin.Essentials.Compass.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error on stoping compass {ex}");
            }
        }
    }
}
