/*
 * Reads GPS fields from a photo's EXIF data through ExifReader and turns them into plain .NET
 * values. Each public method asks the reader for one GPS tag. When the tag is missing it returns
 * null, or 255 for the altitude reference. Latitude and longitude share one private helper that
 * folds degrees, minutes and seconds into decimal degrees. Their hemisphere letters come from
 * separate Ref methods, so callers must combine the two to get a signed coordinate.
 */
using ExifLib;

namespace Scout.Core.Extension
{
    public static class ExifLibExtensions
    {
        public static double? GetLatitude(this ExifReader reader)
        {
            return reader.GetCoordinate(ExifTags.GPSLatitude);
        }

        public static double? GetLongitude(this ExifReader reader)
        {
            return reader.GetCoordinate(ExifTags.GPSLongitude);
        }

        private static double? GetCoordinate(this ExifReader reader, ExifTags type)
        {
            if (reader.GetTagValue(type, out double[] coordinate))
            {
                // Expects three values: degrees, minutes and seconds. For example, 48, 30 and 36
                // give 48 + 30/60 + 36/3600 = 48.51. The result is never negated here.
                return coordinate[0] + coordinate[1] / 60 + coordinate[2] / 3600;
            }
            else
            {
                return null;
            }
        }

        public static double? GetAltitude(this ExifReader reader)
        {
            if (reader.GetTagValue(ExifTags.GPSAltitude, out double altitude))
            {
                return altitude;
            }
            else
            {
                return null;
            }
        }

        public static string GetLatitudeRef(this ExifReader reader)
        {
            return reader.GetReference(ExifTags.GPSLatitudeRef);
        }

        public static string GetLongitudeRef(this ExifReader reader)
        {
            return reader.GetReference(ExifTags.GPSLongitudeRef);
        }

        private static string GetReference(this ExifReader reader, ExifTags type)
        {
            if (reader.GetTagValue(type, out string latitudeRef))
            {
                return latitudeRef;
            }
            else
            {
                return null;
            }
        }

        public static byte GetAltitudeRef(this ExifReader reader)
        {
            if (reader.GetTagValue(ExifTags.GPSAltitudeRef, out byte altitudeRef))
            {
                return altitudeRef;
            }
            // 255 is returned when the tag is absent, because a byte cannot be null.
            return 255;
        }

        public static double? GetDirection(this ExifReader reader)
        {
            if (reader.GetTagValue(ExifTags.GPSImgDirection, out double direction))
            {
                return direction;
            }
            else
            {
                return null;
            }
        }

        public static string GetDirectionRef(this ExifReader reader)
        {
            if (reader.GetTagValue(ExifTags.GPSImgDirectionRef, out string directionRef))
            {
                return directionRef;
            }
            else
            {
                return null;
            }
        }
    }
}
