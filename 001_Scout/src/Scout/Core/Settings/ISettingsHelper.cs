namespace Scout.Core.Settings {
    /// <summary>
    /// Settings helper.
    /// </summary>
    public interface ISettingsHelper {
        /// <summary>
        /// Opens the location settings.
        /// </summary>
        void OpenLocationSettings();
    }
}
