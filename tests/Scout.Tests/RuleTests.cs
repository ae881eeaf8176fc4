using System;
using System.IO;
using System.Reactive.Linq;
using ExifLib;
using Scout.Core.Extension;
using Scout.Core.File;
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
            Environment.SetEnvironmentVariable("SCOUT_GPS", "48.8584,2.2945,35,800");
            Assert.Equal(GpsStatus.ACCURACY_LOW, LocationManager.Instance.GetGpsStatus().Wait());
            Environment.SetEnvironmentVariable("SCOUT_GPS", null);
            Assert.Equal(GpsStatus.DISABLED, LocationManager.Instance.GetGpsStatus().Wait());
            Xamarin.Essentials.Preferences.Set("Permission.LocationAlways", "Denied");
            Assert.Equal(GpsStatus.NOT_GRANTED, LocationManager.Instance.GetGpsStatus().Wait());
        }

        [Fact]
        public void ExifGpsTagsAreReadAsDecimalDegrees()
        {
            var path = Jpeg.WithGps(Path.GetTempFileName(), new[] { 48d, 51, 30 }, "N", new[] { 2d, 17, 40 }, "E", 35.5, 271.25);
            using (var reader = new ExifReader(path))
            {
                Assert.Equal(48.858333, reader.GetLatitude().Value, 5);
                Assert.Equal(2.294444, reader.GetLongitude().Value, 5);
                Assert.Equal("N", reader.GetLatitudeRef());
                Assert.Equal(35.5, reader.GetAltitude());
                Assert.Equal(0, reader.GetAltitudeRef());
                Assert.Equal(271.25, reader.GetDirection());
                Assert.Equal("M", reader.GetDirectionRef());
            }
        }

        [Fact]
        public void ArchiveNameFallsBackToVisiteWithoutOperator()
        {
            var created = new DateTime(2024, 3, 5, 14, 7, 9);
            Assert.Equal("2024-03-05_140709_Visite_Nord.SCOUT.zip", FileUtils.GenerateExportArchiveName(created, null, "Nord"));
            Assert.Equal("2024-03-05_140709_Anne_Nord.SCOUT.zip", FileUtils.GenerateExportArchiveName(created, "Anne", "Nord"));
        }
    }
}
