namespace Scout.Core.File {
    /// <summary>
    /// File helper.
    /// </summary>
    public interface IFileHelper {
        /// <summary>
        /// Copies or registers a file under the given subdirectory of the device's downloads area;
        /// the interface fixes no return value, so callers get no path back and cannot tell whether
        /// it succeeded.
        /// </summary>
        void AddToDownloadsFiles(string filePath, string subDirectory);
        /// <summary>
        /// Makes the file or folder at the given path visible to the platform's media scanner.
        /// </summary>
        void AllowMediaScan(string path);

        #region getDirPath
        /// <summary>
        /// Gets the external dir path.
        /// </summary>
        /// <returns>The external dir path.</returns>
        /// <param name="directory">Directory.</param>
        string GetExternalDirPath(string directory);

        /// <summary>
        /// Gets the external file path.
        /// </summary>
        /// <returns>The external file path.</returns>
        /// <param name="directory">Directory.</param>
        /// <param name="fileName">File name.</param>
        string GetExternalFilePath(string directory, string fileName);

        /// <summary>
        /// Gets the local dir path.
        /// </summary>
        /// <returns>The local dir path.</returns>
        /// <param name="directory">Directory.</param>
        string GetLocalDirPath(string directory);

        /// <summary>
        /// Gets the local file path.
        /// </summary>
        /// <returns>The local file path.</returns>
        /// <param name="directory">Directory.</param>
        /// <param name="filename">Filename.</param>
        string GetLocalFilePath(string directory, string filename);
        #endregion

        #region copyFile
        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <returns>The file.</returns>
        /// <param name="sourceFile">Source file.</param>
        /// <param name="destinationFile">Destination file.</param>
        /// <param name="overwrite">If set to <c>true</c> overwrite.</param>
        string CopyFile(string sourceFile, string destinationFile, bool overwrite = true);

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <returns>The file.</returns>
        /// <param name="directory">Directory.</param>
        /// <param name="sourceFile">Source file.</param>
        /// <param name="destinationFilename">Destination filename.</param>
        /// <param name="overwrite">If set to <c>true</c> overwrite.</param>
        string CopyFile(string directory, string sourceFile, string destinationFilename, bool overwrite = true);
        #endregion

        #region removeFile
        /// <summary>
        /// Deletes the dir.
        /// </summary>
        /// <returns><c>true</c>, if dir was deleted, <c>false</c> otherwise.</returns>
        /// <param name="directory">Directory.</param>
        bool DeleteDir(string directory);

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <returns><c>true</c>, if file was deleted, <c>false</c> otherwise.</returns>
        /// <param name="sourceFile">Source file.</param>
        bool DeleteFile(string sourceFile);
        #endregion
    }
}
