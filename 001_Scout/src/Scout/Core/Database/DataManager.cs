using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using System;
using System.Collections.Generic;
using System.Reactive.Threading.Tasks;

namespace Scout.Core.Database
{
    /// <summary>
    /// Static wrappers over the shared connection in App.Database. Each method starts its query as
    /// soon as it is called, not on subscribe. Subscribing twice does not rerun the query.
    /// </summary>
    public static class DataManager
    {
        #region Tour
        /// <summary>
        /// Load all the tours.
        /// </summary>
        /// <returns>An observable list of tours.</returns>
        public static IObservable<List<TourEntity>> LoadTours()
        {
            return App.Database.DbConnection.Table<TourEntity>().ToListAsync().ToObservable();
        }

        /// <summary>
        /// Load a tour with its identifier.
        /// </summary>
        /// <param name="tourId">The tour identifier.</param>
        /// <returns>An observable representing a tour.</returns>
        public static IObservable<TourEntity> LoadTour(string tourId)
        {
            // Emits null when no tour has this id.
            return App.Database.DbConnection.Table<TourEntity>().FirstOrDefaultAsync(t => t.Id == tourId).ToObservable();
        }

        /// <summary>
        /// Create a tour with the tourEntity.
        /// </summary>
        /// <param name="tourEntity">The tour to create.</param>
        /// <returns>An observable representing the number of rows inserted.</returns>
        public static IObservable<int> CreateTour(TourEntity tourEntity)
        {
            // Stamps the caller's entity with local time before the insert, so the passed object
            // is changed.
            tourEntity.CreatedDate = DateTime.Now;
            return App.Database.DbConnection.InsertAsync(tourEntity).ToObservable();
        }

        /// <summary>
        /// Update a tour with the tourEntity.
        /// </summary>
        /// <param name="tourEntity">The tour to update.</param>
        /// <returns>An observable representing the number of rows updated.</returns>
        public static IObservable<int> UpdateTour(TourEntity tourEntity)
        {
            // Sets only UpdatedDate and leaves CreatedDate as loaded.
            tourEntity.UpdatedDate = DateTime.Now;
            return App.Database.DbConnection.UpdateAsync(tourEntity).ToObservable();
        }

        /// <summary>
        /// Delete a tour with its identifier.
        /// </summary>
        /// <param name="tourId">The tour identifier.</param>
        public static IObservable<int> DeleteTour(string tourId)
        {
            // Deletes by primary key. This removes only the tour row; surveys and itineraries with
            // this TourId are left alone.
            return App.Database.DbConnection.DeleteAsync<TourEntity>(tourId).ToObservable();
        }
        #endregion

        #region Survey
        /// <summary>
        /// Load all surveys.
        /// </summary>
        /// <param name="tourId">The tour identifier.</param>
        /// <returns>An observable representing a list of surveys.</returns>
        public static IObservable<IList<SurveyEntity>> LoadSurveys(string tourId)
        {
            // Emits an empty list when the tour has no surveys.
            return App.Database.DbConnection.Table<SurveyEntity>().Where(s => s.TourId == tourId).ToListAsync().ToObservable();
        }

        /// <summary>
        /// Create a survey.
        /// </summary>
        /// <param name="survey">The survey to create.</param>
        /// <returns>An observable representing the number of rows inserted.</returns>
        public static IObservable<int> CreateSurvey(SurveyEntity survey)
        {
            survey.CreatedDate = DateTime.Now;
            return App.Database.DbConnection.InsertAsync(survey).ToObservable();
        }

        /// <summary>
        /// Load a survey with its identifier.
        /// </summary>
        /// <param name="surveyId">The survey identifier.</param>
        /// <returns>An observable representing a survey.</returns>
        public static IObservable<SurveyEntity> LoadSurvey(string surveyId)
        {
            // Emits null when no survey has this id.
            return App.Database.DbConnection.Table<SurveyEntity>().FirstOrDefaultAsync(s => s.Id == surveyId).ToObservable();
        }

        /// <summary>
        /// Update a survey.
        /// </summary>
        /// <param name="survey">The survey to update.</param>
        /// <returns>An observable representing the number of rows updated.</returns>
        public static IObservable<int> UpdateSurvey(SurveyEntity survey)
        {
            // Unlike UpdateTour, this stamps no date.
            return App.Database.DbConnection.UpdateAsync(survey).ToObservable();
        }

        /// <summary>
        /// Delete a survey with its identifier.
        /// </summary>
        /// <param name="surveyId">The survey identifier.</param>
        /// <returns>An observable representing the number of rows deleted.</returns>
        public static IObservable<int> DeleteSurvey(string surveyId)
        {
            // Deletes by primary key and leaves the survey's work list rows untouched.
            return App.Database.DbConnection.DeleteAsync<SurveyEntity>(surveyId).ToObservable();
        }
        #endregion

        #region Survey | WorkList
        /// <summary>
        /// Create a survey in the database.
        /// </summary>
        /// <param name="surveyId">The survey identifier.</param>
        /// <param name="valuesElementWorkList">List of values elements from worklist.</param>
        /// <returns>An observable representing the number of rows inserted.</returns>
        public static IObservable<int> CreateSurveyWorkList(string surveyId, List<ValueElementWorkListEntity> valuesElementWorkList)
        {
            // Builds one SurveyWorkList row per value element, tied to surveyId. An empty list
            // inserts nothing and yields 0. A null list throws here, before any database call.
            var surveysWorkList = new List<SurveyWorkListEntity>();
            foreach (var valueElementWorklist in valuesElementWorkList)
            {
                surveysWorkList.Add(new SurveyWorkListEntity()
                {
                    SurveyId = surveyId,
                    IdElement = valueElementWorklist.IdElement,
                    Valeur = valueElementWorklist.Value
                });
            }

            // sqlite-net runs InsertAll in one transaction by default, so the rows are stored all
            // together or not at all.
            return App.Database.DbConnection.InsertAllAsync(surveysWorkList).ToObservable();
        }

        /// <summary>
        /// Load the elements in worklist for a survey.
        /// </summary>
        /// <param name="surveyId">The survey identifier.</param>
        /// <returns>An observable representing a list of survey work list.</returns>
        public static IObservable<List<SurveyWorkListEntity>> LoadSurveyWorkList(string surveyId)
        {
            // Emits an empty list when the survey has no work list values.
            return App.Database.DbConnection.Table<SurveyWorkListEntity>().Where(s => s.SurveyId == surveyId).ToListAsync().ToObservable();
        }

        /// <summary>
        /// Delete the elements in work list for a survey.
        /// </summary>
        /// <param name="surveyId">The survey identifier.</param>
        /// <returns>An observable representing the number of rows deleted.</returns>
        public static IObservable<int> DeleteSurveyWorkList(string surveyId)
        {
            // Raw SQL, so the table name must match the one mapped for SurveyWorkListEntity. The
            // id is bound as a parameter and not concatenated into the SQL. Deletes every row for
            // the survey.
            return App.Database.DbConnection.ExecuteAsync("DELETE FROM SurveyWorkList WHERE SurveyId = ?", surveyId).ToObservable();
        }
        #endregion

        #region Itinerary
        /// <summary>
        /// Load all itineraries.
        /// </summary>
        /// <param name="tourId">The tour identifier.</param>
        /// <returns>An observable representing a list of itineraries.</returns>
        public static IObservable<IList<ItineraryEntity>> LoadItineraries(string tourId)
        {
            // Emits an empty list when the tour has no itineraries.
            return App.Database.DbConnection.Table<ItineraryEntity>().Where(s => s.TourId == tourId).ToListAsync().ToObservable();
        }

        /// <summary>
        /// Create an itinerary entity.
        /// </summary>
        /// <param name="itinerary">The itinerary to create.</param>
        /// <returns>An observable representing the number of rows inserted.</returns>
        public static IObservable<int> CreateItinerary(ItineraryEntity itinerary)
        {
            return App.Database.DbConnection.InsertAsync(itinerary).ToObservable();
        }

        /// <summary>
        /// Delete the itineraries with the tour identifier.
        /// </summary>
        /// <param name="tourId">The tour identifier.</param>
        /// <returns>An observable representing the number of rows deleted.</returns>
        public static IObservable<int> DeleteItineraries(string tourId)
        {
            // Raw SQL, so the table name must match the one mapped for ItineraryEntity. Deletes
            // every itinerary of the tour.
            return App.Database.DbConnection.ExecuteAsync("DELETE FROM Itinerary WHERE TourId = ?", tourId).ToObservable();
        }
        #endregion

        #region WorkList
        /// <summary>
        /// Load all work lists.
        /// </summary>
        /// <returns>An observable representing a list of work lists.</returns>
        public static IObservable<List<WorkListEntity>> LoadWorkLists()
        {
            return App.Database.DbConnection.Table<WorkListEntity>().ToListAsync().ToObservable();
        }

        /// <summary>
        /// Load a work list with its identifier.
        /// </summary>
        /// <param name="workListId">The work list identifier.</param>
        /// <returns>An observable representing a work list.</returns>
        public static IObservable<WorkListEntity> LoadWorkList(string workListId)
        {
            // Emits null when no work list has this id.
            return App.Database.DbConnection.Table<WorkListEntity>().FirstOrDefaultAsync(w => w.Id == workListId).ToObservable();
        }

        /// <summary>
        /// Create a work list.
        /// </summary>
        /// <param name="workListEntity">The work list to create.</param>
        /// <returns>An observable representing the number of rows inserted.</returns>
        public static IObservable<int> CreateWorkList(WorkListEntity workListEntity)
        {
            return App.Database.DbConnection.InsertAsync(workListEntity).ToObservable();
        }

        /// <summary>
        /// Delete a work list with its identifier.
        /// </summary>
        /// <param name="workListId">The work list identifier.</param>
        /// <returns>An observable representing the number of rows deleted.</returns>
        public static IObservable<int> DeleteWorkList(string workListId)
        {
            // Deletes by primary key. This call removes neither its elements nor their values.
            return App.Database.DbConnection.DeleteAsync<WorkListEntity>(workListId).ToObservable();
        }
        #endregion

        #region ElementWorkList
        public static IObservable<int> CreateElementWorkList(ElementWorkListEntity elementWorkListEntity)
        {
            return App.Database.DbConnection.InsertAsync(elementWorkListEntity).ToObservable();
        }

        public static IObservable<IList<ElementWorkListEntity>> LoadAllElementsWorkList(string workListId)
        {
            // Every element of the work list, whatever its parent.
            return App.Database.DbConnection.Table<ElementWorkListEntity>().Where(item => item.IdWorkList == workListId).ToListAsync().ToObservable();
        }

        public static IObservable<IList<ElementWorkListEntity>> LoadElementsWorkList(string workListId, string idParent)
        {
            // Only the elements of the work list whose parent matches idParent.
            return App.Database.DbConnection.Table<ElementWorkListEntity>().Where(item => item.IdWorkList == workListId && item.IdParent == idParent).ToListAsync().ToObservable();
        }

        public static IObservable<int> DeleteElementWorkList(string elementId)
        {
            return App.Database.DbConnection.DeleteAsync<ElementWorkListEntity>(elementId).ToObservable();
        }
        #endregion

        #region ValueElementWorkList
        public static IObservable<IList<ValueElementWorkListEntity>> LoadAllValueElementsWorkList()
        {
            // Values of every element in every work list.
            return App.Database.DbConnection.Table<ValueElementWorkListEntity>().ToListAsync().ToObservable();
        }

        public static IObservable<IList<ValueElementWorkListEntity>> LoadValuesElementsWorkList(string idElementParent)
        {
            // Only the values whose parent element matches idElementParent.
            return App.Database.DbConnection.Table<ValueElementWorkListEntity>()
                .Where(valueElement => valueElement.IdElementParent == idElementParent).ToListAsync().ToObservable();
        }

        public static IObservable<int> CreateValueElementWorkList(ValueElementWorkListEntity valueElementWorkListEntity)
        {
            return App.Database.DbConnection.InsertAsync(valueElementWorkListEntity).ToObservable();
        }

        public static IObservable<int> UpdateValueElementWorkList(ValueElementWorkListEntity valueElementWorkListEntity)
        {
            // Matches the row by the entity's primary key.
            return App.Database.DbConnection.UpdateAsync(valueElementWorkListEntity).ToObservable();
        }

        public static IObservable<int> DeleteValueElementWorkList(string elementId)
        {
            return App.Database.DbConnection.DeleteAsync<ValueElementWorkListEntity>(elementId).ToObservable();
        }

        public static IObservable<int> DeleteAllValueElementWorkList()
        {
            // Empties the whole value table and yields the number of rows removed.
            return App.Database.DbConnection.DeleteAllAsync<ValueElementWorkListEntity>().ToObservable();
        }

        public static IObservable<int> GetNumberOfValueElementWorkList()
        {
            // Counts every value row across all work lists.
            return App.Database.DbConnection.Table<ValueElementWorkListEntity>().CountAsync().ToObservable();
        }
        #endregion
    }
}
