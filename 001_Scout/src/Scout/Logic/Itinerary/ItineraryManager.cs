/*
 * Connects route tracking to storage by passing itinerary operations through to DataManager and
 * logging each one to the console. CreateItinerary builds a new entity with a fresh GUID as its Id
 * and keeps only latitude and longitude from the position. It replaces whatever DataManager emits
 * with that GUID string, so callers learn the id of the stored point.
 */
using Plugin.Geolocator.Abstractions;
using Scout.Core.Database;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Scout.Logic.Itinerary
{
    public class ItineraryManager
    {
        public IObservable<IList<ItineraryEntity>> LoadItineraries(string tourId)
        {
            System.Console.WriteLine("Loading all itineraries for tour with id " + tourId);
            return DataManager.LoadItineraries(tourId);
        }

        public IObservable<String> CreateItinerary(string itineraryId, string tourId, DateTime date, Position location)
        {
            Guid guid = Guid.NewGuid();
            System.Console.WriteLine("Creating itinerary with id " + itineraryId + " & tour id "+ tourId);
            return DataManager.CreateItinerary(new ItineraryEntity()
            {
                Id = guid.ToString(),
                ItineraryId = itineraryId,
                CreatedDate = date,
                TourId = tourId,
                Latitude = location.Latitude,
                Longitude = location.Longitude
            }).Select(s =>
            {
                return guid.ToString();
            });
        }

        public IObservable<int> DeleteItineraries(string tourId)
        {
            System.Console.WriteLine("Deleting all itineraries with tour id " +tourId);
            return DataManager.DeleteItineraries(tourId);
        }
    }
}
