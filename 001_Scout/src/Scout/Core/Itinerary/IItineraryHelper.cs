namespace Scout.Core.Itinerary {
    /// <summary>
    /// Itinerary helper.
    /// </summary>
    public interface IItineraryHelper {
        /// <summary>
        /// Starts the itinerary.
        /// </summary>
        /// <param name="itineraryId">Itinerary identifier.</param>
        /// <param name="tourId">Tour identifier.</param>
        void StartItinerary(string itineraryId, string tourId);

        /// <summary>
        /// Stops the itinerary.
        /// </summary>
        void StopItinerary();
    }
}
