/*
 * Starts and stops ItineraryService from shared code, using the current activity as the Android
 * context for the intents.
 */
using AndroidX.Core.Content;
using Plugin.CurrentActivity;
using Scout.Core.Itinerary;
using Scout.Droid.Services;

namespace Scout.Droid.DependencyServices
{
    public class ItineraryHelper : IItineraryHelper
    {
        public void StartItinerary(string itineraryId, string tourId)
        {
            // StartForegroundService lets the service start from the background; ItineraryService
            // then calls StartForeground in OnStartCommand.
            ContextCompat.StartForegroundService(CrossCurrentActivity.Current.Activity, ItineraryService.Prepare(CrossCurrentActivity.Current.Activity, itineraryId, tourId));
        }

        public void StopItinerary()
        {
            CrossCurrentActivity.Current.Activity?.StopService(ItineraryService.PrepareToStopService(CrossCurrentActivity.Current.Activity));
        }
    }
}
