/*
 * Reports compass support, which here needs both an accelerometer and a magnetic field sensor on
 * the device.
 */
using Android.App;
using Android.Content;
using Android.Hardware;
using Scout.Core.Compass;

namespace Scout.Droid.DependencyServices
{
    public class CompassHelper : ICompassHelper
    {
        public bool IsFeatureSupported()
        {
            SensorManager? sensorManager = Application.Context.GetSystemService(Context.SensorService) as SensorManager;

            // If the sensor service is missing, the null-conditional yields false.
            return sensorManager?.GetDefaultSensor(SensorType.Accelerometer) != null
                && sensorManager.GetDefaultSensor(SensorType.MagneticField) != null;
        }
    }
}
