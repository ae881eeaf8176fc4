/*
 * File operations for the shared code over three areas: folders under the app's external files
 * directory, folders under the Personal special folder, and the public Downloads folder. The
 * Get*DirPath methods create their folder on demand and the Get*FilePath methods call them, so
 * resolving a path may create directories. CopyFile is the common copy step, also used by the
 * directory overload and by AddToDownloadsFiles before Android 10.
 */
using System;
using System.IO;
using Scout.Core.File;
using Plugin.CurrentActivity;
using Environment = Android.OS.Environment;
using Android.Media;
using Java.IO;
using Android.Provider;
using Android.OS;
using Android.Content;
using Android.App;
using Android.Webkit;

namespace Scout.Droid.DependencyServices
{
    public class FileHelper : IFileHelper
    {
        /// <summary>
        /// Publishes a copy of filePath under Downloads/subDirectory and leaves the source in
        /// place; a missing source makes the call do nothing.
        /// </summary>
        public void AddToDownloadsFiles(string filePath, string subDirectory)
        {
            // Verification du fichier a copier
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            // Ouverture du fichier source
            Java.IO.File source = new Java.IO.File(filePath);

            // From Android 10 (API 29) the public Downloads folder is written through a MediaStore
            // entry rather than a file path.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                // Creation de la liste des metadata du fichier
                ContentValues values = new ContentValues();
                // Every file is registered with the zip MIME type, whatever its extension.
                values.Put(MediaStore.MediaColumns.MimeType, "application/zip");
                values.Put(MediaStore.MediaColumns.RelativePath, Environment.DirectoryDownloads + Java.IO.File.Separator + subDirectory);
                values.Put(MediaStore.MediaColumns.Title, source.Name);
                values.Put(MediaStore.MediaColumns.DisplayName, source.Name);
                values.Put(MediaStore.MediaColumns.Size, source.Length());
                // The entry is marked pending so other apps do not see it while its bytes are
                // still being written.
                values.Put(MediaStore.MediaColumns.IsPending, true);

                // Ajout du fichier sur la nouvelle destination
                Android.Net.Uri uri = Android.App.Application.Context.ContentResolver.Insert(MediaStore.Downloads.ExternalContentUri, values);
                // If the resolver refuses the insert, nothing is copied and no error is raised.
                if (uri != null)
                {

                    // The three usings close input, output and descriptor before the pending flag
                    // is cleared below.
                    using (ParcelFileDescriptor pfD = Android.App.Application.Context.ContentResolver.OpenFileDescriptor(uri, "w"))
                    using (Java.IO.OutputStream output = new ParcelFileDescriptor.AutoCloseOutputStream(pfD))
                    using (Java.IO.InputStream input = new FileInputStream(source))
                    {
                        // Copie du fichier vers le nouvelle destination
                        byte[] buf = new byte[4096];
                        int sz;
                        // Read returns -1 at end of file; each pass writes only the sz bytes read,
                        // so a last partial read of 100 bytes writes 100, not 4096.
                        while ((sz = input.Read(buf)) != -1)
                        {
                            output.Write(buf, 0, sz);
                        }
                    }

                    // Clearing the earlier metadata leaves only IS_PENDING = false in the update,
                    // which publishes the finished entry.
                    values.Clear();
                    values.Put(MediaStore.MediaColumns.IsPending, false);
                    Android.App.Application.Context.ContentResolver.Update(uri, values, null, null);
                }
            }
            else
            {
                // Ajout du fichier sur la nouvelle destination
                string directoryPath = System.IO.Path.Combine(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDownloads).AbsolutePath, subDirectory);
                string destinationPath = System.IO.Path.Combine(directoryPath, source.Name);

                // Creation du répertoring de destination s'il n'existe pas
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    System.IO.Directory.CreateDirectory(directoryPath);
                }

                // Copie du fichier vers le nouvelle destination
                CopyFile(filePath, destinationPath, true);

                // Indexation du fichier
                MediaScannerConnection.ScanFile(Android.App.Application.Context, new string[] { destinationPath }, null, null);
            }
        }

        /// <summary>
        /// Asks the media scanner to index the path; the scan runs asynchronously and no completion
        /// callback is given.
        /// </summary>
        public void AllowMediaScan(string path)
        {
            // Indexation du fichier
            MediaScannerConnection.ScanFile(CrossCurrentActivity.Current.Activity, new string[] { path }, null, null);
        }

        /// <summary>
        /// Returns a subfolder of the app's external files directory, creating it if needed, and
        /// throws if it cannot be created.
        /// </summary>
        public string GetExternalDirPath(string directory)
        {
            Java.IO.File dataFolder = new Java.IO.File(CrossCurrentActivity.Current.Activity.GetExternalFilesDir(null), directory);

            if (!dataFolder.IsDirectory)
            {
                if (!dataFolder.Mkdirs())
                {
                    throw new Exception("Impossible de créer le répertoire " + directory);
                }
            }

            // Permissions are granted to all users, not only the owner, on every call, even for a
            // folder that already existed.
            dataFolder.SetExecutable(true, false);
            dataFolder.SetReadable(true, false);
            dataFolder.SetWritable(true, false);

            return dataFolder.AbsolutePath;
        }

        /// <summary>
        /// For example "maps" and "a.zip" give "&lt;external files dir&gt;/maps/a.zip", creating
        /// the maps folder on the way.
        /// </summary>
        public string GetExternalFilePath(string directory, string fileName)
        {
            return System.IO.Path.Combine(GetExternalDirPath(directory), fileName);
        }

        public string GetLocalDirPath(string directory)
        {
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), directory);

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            return path;
        }

        public string GetLocalFilePath(string directory, string fileName)
        {
            return System.IO.Path.Combine(GetLocalDirPath(directory), fileName);
        }

        /// <summary>
        /// Copies through streams and returns the destination path, or an empty string when the
        /// source is missing.
        /// </summary>
        public string CopyFile(string sourceFile, string destinationFile, bool overwrite = true)
        {
            if (!System.IO.File.Exists(sourceFile))
            {
                return string.Empty;
            }

            // With overwrite false an existing destination makes the copy throw, as File.Copy does.
            if (overwrite && System.IO.File.Exists(destinationFile))
            {
                System.IO.File.Delete(destinationFile);
            }

            // FileShare.ReadWrite lets the copy open a source that another stream still has open
            // for writing.
            using (System.IO.FileStream sourceStream = System.IO.File.Open(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (System.IO.FileStream destinationStream = new System.IO.FileStream(destinationFile, overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew))
            {
                sourceStream.CopyTo(destinationStream);
            }

            return destinationFile;
        }

        /// <summary>
        /// Copies into directory/destinationFilename in the local Personal-folder area; the early
        /// return keeps a missing source from creating that directory.
        /// </summary>
        public string CopyFile(string directory, string sourceFile, string destinationFilename, bool overwrite = true)
        {
            if (!System.IO.File.Exists(sourceFile))
            {
                return string.Empty;
            }

            return CopyFile(sourceFile, GetLocalFilePath(directory, destinationFilename), overwrite);
        }

        /// <summary>
        /// Recursive delete; returns false only when the directory did not exist, and exceptions
        /// from Delete propagate.
        /// </summary>
        public bool DeleteDir(string directory)
        {
            if (!System.IO.Directory.Exists(directory))
            {
                return false;
            }

            System.IO.Directory.Delete(directory, true);

            return true;
        }

        public bool DeleteFile(string sourceFile)
        {
            if (!System.IO.File.Exists(sourceFile))
            {
                return false;
            }

            System.IO.File.Delete(sourceFile);

            return true;
        }
    }
}
