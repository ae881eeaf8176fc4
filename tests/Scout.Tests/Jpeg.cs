/*
 * Builds a JPEG that holds only the SOI marker, one APP1 EXIF segment and the EOI marker, with no
 * image data. WithGps first writes a little-endian TIFF block in memory: the header, IFD0 with a
 * single pointer to a GPS IFD, that IFD's eight entries, and then the rationals they point to.
 * Entry and Rational write the fixed-size records, and the block is then framed as APP1 and
 * written to the path.
 */
using System;
using System.IO;

namespace Scout.Tests
{
    /// <summary>Writes a JPEG whose EXIF holds the GPS tags a phone camera writes.</summary>
    public static class Jpeg
    {
        public static string WithGps(string path, double[] latitude, string latitudeRef, double[] longitude, string longitudeRef, double altitude, double direction)
        {
            var tiff = new MemoryStream();
            var w = new BinaryWriter(tiff);
            w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 }); w.Write(8);
            w.Write((short)1); Entry(w, 0x8825, 4, 1, 26); w.Write(0);
            // The rationals start right after the GPS IFD at 26 + 2 + 8 × 12 + 4 = 128, and each
            // three-value array takes 24 bytes. The offsets below therefore assume latitude and
            // longitude give exactly three values each.
            const int data = 26 + 2 + 8 * 12 + 4;
            w.Write((short)8);
            Entry(w, 1, 2, 2, latitudeRef[0]);
            Entry(w, 2, 5, 3, data);
            Entry(w, 3, 2, 2, longitudeRef[0]);
            Entry(w, 4, 5, 3, data + 24);
            Entry(w, 5, 1, 1, 0);
            Entry(w, 6, 5, 1, data + 48);
            Entry(w, 16, 2, 2, 'M');
            Entry(w, 17, 5, 1, data + 56);
            w.Write(0);
            foreach (var value in latitude) Rational(w, value);
            foreach (var value in longitude) Rational(w, value);
            Rational(w, altitude);
            Rational(w, direction);
            var exif = tiff.ToArray();
            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 });
                // The APP1 length counts its own two bytes and the six-byte Exif header along with
                // the TIFF block, and it is written big-endian.
                var length = exif.Length + 8;
                file.Write(new[] { (byte)(length >> 8), (byte)length });
                file.Write(new byte[] { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 });
                file.Write(exif);
                file.Write(new byte[] { 0xFF, 0xD9 });
            }
            return path;
        }

        static void Entry(BinaryWriter w, int tag, int type, int count, int value)
        {
            w.Write((short)tag); w.Write((short)type); w.Write(count); w.Write(value);
        }

        static void Rational(BinaryWriter w, double value)
        {
            // Keeps three decimals by storing value × 1000 over 1000, so 4.25 becomes 4250/1000.
            w.Write((int)Math.Round(value * 1000)); w.Write(1000);
        }
    }
}
