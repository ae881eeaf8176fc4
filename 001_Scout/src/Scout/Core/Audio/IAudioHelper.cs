namespace Scout.Core.Audio {
    /// <summary>
    /// Audio helper.
    /// </summary>
    public interface IAudioHelper {
        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <returns>The duration.</returns>
        /// <param name="filePath">File path.</param>
        double GetDuration(string filePath);
    }
}
