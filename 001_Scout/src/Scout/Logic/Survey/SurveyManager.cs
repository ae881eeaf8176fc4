/*
 * Wraps survey storage calls on DataManager in Reactive observables, covering the surveys of one
 * tour, their work-list values and their photo and audio files. Creating a survey stores the
 * survey record and then its work-list values under a newly generated id. Deleting goes through
 * the stored record to find the media file names, removes those files, then the work list, then
 * the record. Export copies a record's fields into a SurveyJSON and appends its stored work-list
 * entries.
 */
using Scout.Core.Database;
using Scout.Core.File;
using Scout.Logic.WorkList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Xamarin.Essentials;

namespace Scout.Logic.Survey
{
    public class SurveyManager
    {
        public IObservable<IList<SurveyEntity>> LoadSurveys(string tourId)
        {
            Console.WriteLine("Loading all surveys for tour with id " + tourId);
            // Sorts each loaded list by Index ascending, so surveys with Index 3, 1, 2 come out as
            // 1, 2, 3.
            return DataManager.LoadSurveys(tourId)
                   .Select(surveys => surveys.OrderBy(w => w.Index).ToList());
        }

        public IObservable<string> CreateSurvey(string tourId, int index, string photo, string comment, string record, Location location, double? direction, List<ValueElementWorkListEntity> valuesElementWorkList)
        {
            // One GUID string serves as the record id, the work-list key and the value emitted to
            // the caller.
            var surveyId = Guid.NewGuid();
            Console.WriteLine($"Creating survey with id {surveyId} & tour id {tourId}");
            // A null location leaves latitude, longitude and altitude null through the
            // null-conditional reads.
            SurveyEntity surveyEntity = new SurveyEntity
            {
                Id = surveyId.ToString(),
                TourId = tourId,
                PhotoFileName = photo,
                Comment = comment,
                AudioFileName = record,
                Latitude = location?.Latitude,
                Longitude = location?.Longitude,
                Altitude = location?.Altitude,
                Direction = direction,
                Index = index
            };
            return DataManager.CreateSurvey(surveyEntity)
                .Select(_ => CreateSurveyWorkList(surveyId.ToString(), valuesElementWorkList))
                .Select(s => surveyId.ToString());
        }

        public IObservable<SurveyEntity> LoadSurvey(string surveyId)
        {
            Console.WriteLine("Loading survey with id " + surveyId);
            return DataManager.LoadSurvey(surveyId);
        }

        public IObservable<int> SaveSurvey(SurveyEntity surveyEntity)
        {
            Console.WriteLine("Saving survey with id " + surveyEntity.Id);
            return DataManager.UpdateSurvey(surveyEntity);
        }

        public IObservable<int> DeleteSurvey(string surveyId)
        {
            Console.WriteLine("Deleting survey with id " + surveyId);
            // The survey is loaded first because its stored photo and audio names are needed to
            // find the files; a null or empty name skips that file. The emitted int comes from
            // DataManager.DeleteSurvey.
            return DataManager.LoadSurvey(surveyId)
                .Do((SurveyEntity survey) =>
                {
                    // Delete media files
                    if (!string.IsNullOrEmpty(survey.PhotoFileName))
                    {
                        FileUtils.DeleteFile(FileUtils.GetPhotoPath(survey.PhotoFileName));
                    }

                    if (!string.IsNullOrEmpty(survey.AudioFileName))
                    {
                        FileUtils.DeleteFile(FileUtils.GetRecordPath(survey.AudioFileName));
                    }
                })
                .Select((SurveyEntity survey) =>
                {
                    // Delete survey worklist
                    DataManager.DeleteSurveyWorkList(survey.Id);
                    return survey;
                })
                .SelectMany((SurveyEntity survey) => DataManager.DeleteSurvey(survey.Id));
        }

        /// <summary>
        /// Passes straight to DataManager; CreateSurvey calls it with the new survey id.
        /// </summary>
        public IObservable<int> CreateSurveyWorkList(String surveyId, List<ValueElementWorkListEntity> valuesElementWorkList)
        {
            return DataManager.CreateSurveyWorkList(surveyId, valuesElementWorkList);
        }

        public IObservable<SurveyJSON> LoadSurveyWorkListJSON(SurveyEntity survey)
        {
            SurveyJSON surveyJSON = new SurveyJSON
            {
                Id = survey.Id,
                CreatedDate = survey.CreatedDate,
                PhotoFileName = survey.PhotoFileName,
                Comment = survey.Comment,
                AudioFileName = survey.AudioFileName,
                Latitude = survey.Latitude,
                Longitude = survey.Longitude,
                Altitude = survey.Altitude,
                Direction = survey.Direction,
                Index = survey.Index
            };

            // Each stored work-list entry is flattened out and appended to the single SurveyJSON
            // built above; ToList waits for the end of the sequence, and only then is the filled
            // object emitted once.
            return DataManager.LoadSurveyWorkList(survey.Id)
                .SelectMany(surveysWorkList => surveysWorkList)
                .Select(surveyWorkList =>
                {
                    surveyJSON.ListeSurveyWorkList.Add(surveyWorkList);
                    return surveyWorkList;
                })
                .ToList()
                .SelectMany(_ => Observable.Return(surveyJSON));
        }
    }
}
