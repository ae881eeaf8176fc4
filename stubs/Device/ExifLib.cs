// Stand-in for ExifLib: reads the photo's GPS tags through MetadataExtractor (the served package).
using System;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    /// <summary>The EXIF GPS tags Scout reads, by their tag numbers.</summary>
    public enum ExifTags
    {
        GPSLatitudeRef = 1, GPSLatitude = 2, GPSLongitudeRef = 3, GPSLongitude = 4,
        GPSAltitudeRef = 5, GPSAltitude = 6, GPSImgDirectionRef = 16, GPSImgDirection = 17
    }

    public class ExifLibException : Exception
    {
        public ExifLibException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class ExifReader : IDisposable
    {
        readonly GpsDirectory gps;

        public ExifReader(string fileName)
        {
            try
            {
                var directories = ImageMetadataReader.ReadMetadata(fileName);
                if (!directories.OfType<ExifDirectoryBase>().Any()) throw new ExifLibException("Unable to locate EXIF content");
                gps = directories.OfType<GpsDirectory>().FirstOrDefault();
            }
            catch (ImageProcessingException ex)
            {
                throw new ExifLibException("File is not a valid JPEG", ex);
            }
        }

        public bool GetTagValue<T>(ExifTags tag, out T result)
        {
            result = default;
            var id = (int)tag;
            // Only the GPS directory is searched here, whereas ExifLib's reader also finds tags in
            // the file's other IFDs.
            if (gps == null || !gps.ContainsTag(id)) return false;
            object value;
            if (typeof(T) == typeof(double[])) value = gps.GetRationalArray(id).Select(r => r.ToDouble()).ToArray();
            else if (typeof(T) == typeof(double)) value = gps.GetRational(id).ToDouble();
            else if (typeof(T) == typeof(string)) value = gps.GetString(id);
            else if (typeof(T) == typeof(byte)) value = (byte)gps.GetInt32(id);
            else value = gps.GetObject(id);
            result = (T)value;
            return true;
        }

        public void Dispose() { }
    }
}
