/*
 * Checks that the GPS status reported by LocationManager follows the SCOUT_GPS variable and the
 * stored location permission, after a start at home with location granted.
 */
using System;
using System.Reactive.Linq;
using Scout.Core.Extension;
using Scout.Core.Location;
using Xunit;
using static Scout.Tests.ScoutApp;

namespace Scout.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GpsStatusFollowsTheFixAndTheLocationService()
        {
            StartAtHome();
            Environment.SetEnvironmentVariable("SCOUT_GPS", "48.8584,2.2945,35,8");
            Assert.Equal(GpsStatus.ACCURACY_HIGH, LocationManager.Instance.GetGpsStatus().Wait());
            // Only the fourth field differs from the previous fix, and raising it from 8 to 800
            // turns ACCURACY_HIGH into ACCURACY_LOW.
            Environment.SetEnvironmentVariable("SCOUT_GPS", "48.8584,2.2945,35,800");
            Assert.Equal(GpsStatus.ACCURACY_LOW, LocationManager.Instance.GetGpsStatus().Wait());
            Environment.SetEnvironmentVariable("SCOUT_GPS", null);
            Assert.Equal(GpsStatus.DISABLED, LocationManager.Instance.GetGpsStatus().Wait());
            // Overrides the grant that StartAtHome stored, so the status becomes NOT_GRANTED.
            Xamarin.Essentials.Preferences.Set("Permission.LocationAlways", "Denied");
            Assert.Equal(GpsStatus.NOT_GRANTED, LocationManager.Instance.GetGpsStatus().Wait());
        }
    }
}
