namespace Scout.Core.Compass {
    /// <summary>
    /// Compass helper.
    /// </summary>
    public interface ICompassHelper {

        /// <summary>
        /// Determines whether this instance is feature supported.
        /// </summary>
        /// <returns><c>true</c> if this instance is feature supported; otherwise, <c>false</c>.</returns>
        bool IsFeatureSupported();
    }
}
