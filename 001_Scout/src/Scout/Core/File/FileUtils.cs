/*
 * Gathers the app's file path rules and file operations in one static helper. Most methods forward
 * to the platform IFileHelper, resolved from DependencyService on every call, so a platform
 * implementation must be registered before any of them run. Files live in fixed subdirectories
 * whose names come from the Get...Directory methods. Photo and record names are generated here and
 * turned into full paths by GetPhotoPath and GetRecordPath. The Export methods use those paths to
 * copy a file into another directory under the same name.
 */
using System;
using System.IO;
using Xamarin.Forms;
namespace Scout.Core.File
{
    public static class FileUtils
    {
        public static string GetDirPath(string directory)
        {
            return DependencyService.Get<IFileHelper>().GetLocalDirPath(directory);
        }
        public static string GetFilePath(string directory, string name)
        {
            return DependencyService.Get<IFileHelper>().GetLocalFilePath(directory, name);
        }
        public static bool DeleteDir(string path)
        {
            return DependencyService.Get<IFileHelper>().DeleteDir(path);
        }
        public static bool DeleteFile(string path)
        {
            return DependencyService.Get<IFileHelper>().DeleteFile(path);
        }
        /// <summary>
        /// With text, writes it using File.WriteAllText. With null, File.Create makes or empties
        /// the file, and the returned stream is disposed at once so the handle is released.
        /// </summary>
        public static void WriteFile(string path, string text = null)
        {
            if (text != null)
                System.IO.File.WriteAllText(path, text);
            else
                System.IO.File.Create(path).Dispose();
        }
        public static void CopyFile(string source, string destination)
        {
            DependencyService.Get<IFileHelper>().CopyFile(source, destination, true);
        }
        public static void ScanDir(string path)
        {
            DependencyService.Get<IFileHelper>().AllowMediaScan(path);
        }

        public static void AddToDownloadsFiles(string filePath, string subDirectory)
        {
            DependencyService.Get<IFileHelper>().AddToDownloadsFiles(filePath, subDirectory);
        }

        public static string GetExternalDirPath(string directory)
        {
            return DependencyService.Get<IFileHelper>().GetExternalDirPath(directory);
        }

        public static string GetExternalFilePath(string directory, string name)
        {
            return DependencyService.Get<IFileHelper>().GetExternalFilePath(directory, name);
        }

        /// <summary>
        /// A new array is built on each read, so a caller that changes it affects no one else. It
        /// includes '_', the separator GenerateExportArchiveName puts between its fields.
        /// </summary>
        public static char[] InvalidFileNameChars => new char[] { '/', '\\', ':', '*', '"', '<', '>', '|', '_', ';' };

        public static string GetDatabasesDirectory() => "Databases";

        public static string GetScoutDirectory() => "Scout";

        public static string GetArchivesDirectory() => "Archives";

        /// <summary>
        /// Joins three fields with underscores and then adds .SCOUT.zip. The fields are the
        /// creation time as yyyy-MM-dd_HHmmss, then the operator name or "Visite" when it is null
        /// or empty, then the tour name.
        /// </summary>
        public static string GenerateExportArchiveName(DateTime created, string operatorName, string tourName) => $"{created:yyyy-MM-dd_HHmmss}_{(string.IsNullOrEmpty(operatorName) ? "Visite" : operatorName)}_{tourName}.SCOUT.zip";

        public static void ExportPhoto(string name, string to) => CopyFile(GetPhotoPath(name), GetFilePath(to, name));

        public static void ExportRecord(string name, string to) => CopyFile(GetRecordPath(name), GetFilePath(to, name));

        /// <summary>
        /// Returns an empty string instead of a path when name is null or empty; GetPhotoPath and
        /// GetRecordPath follow the same rule.
        /// </summary>
        public static string GetArchivePath(string name)
        {
            string path = string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                path = DependencyService.Get<IFileHelper>().GetLocalFilePath(GetArchivesDirectory(), name);
            }
            return path;
        }

        /*
         * Generated photos
         */

        public static string GetImagesDirectory() => "Images";

        /// <summary>
        /// Uses local time to the second plus a new GUID, so two photos taken within the same
        /// second still get different names. GenerateRecordName does the same with a .wav
        /// extension.
        /// </summary>
        public static string GeneratePhotoName() => $"{DateTime.Now:yyyy_MM_dd-HH_mm_ss}-{Guid.NewGuid()}.jpg";

        public static string GetPhotoPath(string name)
        {
            string path = string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                path = DependencyService.Get<IFileHelper>().GetLocalFilePath(GetImagesDirectory(), name);
            }

            return path;
        }

        /*
         * Generated records
         */

        public static string GetRecordsDirectory() => "Records";

        public static string GenerateRecordName() => $"{DateTime.Now:yyyy_MM_dd-HH_mm_ss}-{Guid.NewGuid()}.wav";

        public static string GetRecordPath(string name)
        {
            string path = string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                path = DependencyService.Get<IFileHelper>().GetLocalFilePath(GetRecordsDirectory(), name);
            }
            return path;
        }
    }
}
