/*
 * Wraps DataManager tour storage in observables and logs each operation to the console. Listing
 * sorts tours by their latest activity. Creation generates a GUID as the tour id and emits that id
 * once storage reports back. Deletion chains several stores in a fixed order: the export archive,
 * the tour's surveys, its itineraries, then the tour row.
 */
using Scout.Core.Database;
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace Scout.Logic.Tour
{
    public class TourManager {
        private readonly SurveyManager surveyManager = new SurveyManager();
        private readonly ItineraryManager itineraryManager = new ItineraryManager();

        public IObservable<List<TourEntity>> LoadAll() {
            Console.WriteLine("Retrieving all tours");
            // Newest first; a tour whose UpdatedDate was never set still holds DateTime.MinValue,
            // so its CreatedDate places it instead.
            return DataManager.LoadTours().Select(tours => tours.OrderByDescending(t => t.UpdatedDate != DateTime.MinValue ? t.UpdatedDate : t.CreatedDate).ToList());
        }

        /// <summary>
        /// Creates a tour holding only its id; name, operator and work list stay null.
        /// </summary>
        public IObservable<string> CreateTour() {
            var tourId = Guid.NewGuid();
            Console.WriteLine(string.Format("Creating tour with id {0}", tourId));
            return DataManager.CreateTour(new TourEntity() { Id = tourId.ToString() })
          .Select(s => tourId.ToString());
        }

        public IObservable<string> CreateTour(string operatorName, string tourName, string workListId = null)
        {
            var tourId = Guid.NewGuid();
            Console.WriteLine(string.Format("Creating tour with id {0}", tourId));
            return DataManager.CreateTour(new TourEntity() { Id = tourId.ToString(), Operator = operatorName, Name = tourName, WorkListId = workListId })
          .Select(s => tourId.ToString());
        }

        public IObservable<TourEntity> LoadTour(string tourId) {
            Console.WriteLine("Loading tour with id " + tourId);
            return DataManager.LoadTour(tourId);
        }

        public IObservable<int> SaveTour(TourEntity tourEntity) {
            Console.WriteLine("Saving tour with id " + tourEntity.Id);
            return DataManager.UpdateTour(tourEntity);
        }

        /// <summary>
        /// The archive name is rebuilt from the tour's CreatedDate, Operator and Name, so the tour
        /// must be loaded first. ToList waits for every survey deletion before the itineraries and
        /// the tour row are deleted. It still emits an empty list when the tour has no surveys, so
        /// the chain goes on in that case.
        /// </summary>
        public IObservable<int> DeleteTour(string tourId) {
            Console.WriteLine("Deleting tour with id " + tourId + " and related surveys");
            return LoadTour(tourId) // First, we retrieve tour data to delete archive in export folder
              .Do(tour => FileUtils.DeleteFile(FileUtils.GetExternalFilePath(FileUtils.GetScoutDirectory(), FileUtils.GenerateExportArchiveName(tour.CreatedDate, tour.Operator, tour.Name))))
              .SelectMany(tour => surveyManager.LoadSurveys(tour.Id)) // Then we retrieve the surveys from tour
              .SelectMany(surveys => surveys) // Split surveys
              .SelectMany(survey => surveyManager.DeleteSurvey(survey.Id))
              .ToList() // Regroup DeleteSurvey calls
              .SelectMany(_ => itineraryManager.DeleteItineraries(tourId))
              .SelectMany(_ => DataManager.DeleteTour(tourId)); // Finally, we delete the tour
        }
    }
}
