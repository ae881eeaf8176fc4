/*
 * Enumerates five GPS states, from high accuracy through missing permission to disabled.
 */
namespace Scout.Core.Location {
    public enum GpsStatus {
        ACCURACY_HIGH,
        ACCURACY_LOW,
        NO_POSITION,
        NOT_GRANTED,
        DISABLED
    }
}
