/*
 * Builds a zip archive of one tour and emits the archive's name. The chain loads the tour, writes
 * a text recap, copies each survey's photo and audio into an export folder, fills in missing
 * position and direction values, and writes the survey JSON sorted by index. It then loads the
 * tour again, writes its work list and its itineraries as JSON, empties the archives folder, zips
 * the export folder, copies the archive to downloads when asked on Android, and deletes the export
 * folder. Nothing runs until the result is subscribed, and each subscription repeats every file
 * step. The archiveName local is filled by the first step and read by the last.
 */
using Newtonsoft.Json;
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace Scout.Core.Export
{
    public class ExportManager
    {
        private readonly TourManager tourManager = new TourManager();
        private readonly SurveyManager surveyManager = new SurveyManager();
        private readonly ItineraryManager itineraryManager = new ItineraryManager();
        private readonly WorkListManager _workListManager = new WorkListManager();

        private const string EXPORT_DIR = "Exports";
        private const string AUDIO_DIR = "Audios";
        private const string PHOTO_DIR = "Photos";

        /// <summary>
        /// The tourId both selects the tour and names its folder, Exports/&lt;tourId&gt;. The
        /// exportToDownload flag has effect only on Android.
        /// </summary>
        public IObservable<string> ArchiveTour(string tourId, bool exportToDownload)
        {
            // This local is captured by the lambdas below: the first Select fills it, and the zip
            // and the final result read it.
            string archiveName = string.Empty;

            System.Console.WriteLine("Exporting archive tour with id " + tourId);

            string exportPath = Path.Combine(EXPORT_DIR, tourId);
            string audioPath = Path.Combine(exportPath, AUDIO_DIR);
            string photoPath = Path.Combine(exportPath, PHOTO_DIR);

            return tourManager.LoadTour(tourId)
                .Select(tourEntity =>
                {
                    // The archive name is built from the tour's creation date, operator and name.
                    archiveName = FileUtils.GenerateExportArchiveName(tourEntity.CreatedDate, tourEntity.Operator, tourEntity.Name);
                    FileUtils.WriteFile(FileUtils.GetFilePath(exportPath, "Recap.txt"), tourEntity.ToCSV());
                    return tourEntity;
                })
                .SelectMany(tourEntity => surveyManager.LoadSurveys(tourEntity.Id))
                .SelectMany(surveys => surveys)
                .Select(survey =>
                {
                    // Media is copied only for surveys that have a file name, so a survey without
                    // one adds nothing to the Photos or Audios folders.
                    if (!string.IsNullOrEmpty(survey.PhotoFileName))
                    {
                        FileUtils.ExportPhoto(survey.PhotoFileName, photoPath);
                    }
                    if (!string.IsNullOrEmpty(survey.AudioFileName))
                    {
                        FileUtils.ExportRecord(survey.AudioFileName, audioPath);
                    }
                    // Each missing value is set to NaN on the loaded survey before it is turned
                    // into JSON.
                    if (!survey.Direction.HasValue)
                    {
                        survey.Direction = double.NaN;
                    }
                    if (!survey.Latitude.HasValue)
                    {
                        survey.Latitude = double.NaN;
                    }
                    if (!survey.Longitude.HasValue)
                    {
                        survey.Longitude = double.NaN;
                    }
                    if (!survey.Altitude.HasValue)
                    {
                        survey.Altitude = double.NaN;
                    }
                    return survey;
                })
                .Select(survey => surveyManager.LoadSurveyWorkListJSON(survey))
                .SelectMany(surveyJSON => surveyJSON)
                .ToList()
                .Select(surveysJSON =>
                {
                    // ToList emits once, after all survey entries have arrived. With no surveys it
                    // emits an empty list, and the export goes on.
                    var sortedSurveyJsonList = new List<SurveyJSON>();
                    var index = 0;
                    // Orders entries by Index by scanning for 0, 1, 2 and so on, and takes every
                    // entry found for each index. Example: indexes 2, 0, 1 are written as 0,
                    // 1, 2 after three passes. A gap such as 0, 5 only costs extra passes. With no
                    // surveys the list is empty and the loop never runs.
                    while (sortedSurveyJsonList.Count != surveysJSON.Count)
                    {
                        foreach (var surveyJson in surveysJSON)
                        {
                            if (surveyJson.Index == index)
                            {
                                sortedSurveyJsonList.Add(surveyJson);
                            }
                        }
                        index++;
                    }

                    // The entries are serialized in Index order.
                    var surveysJSONStr = JsonConvert.SerializeObject(sortedSurveyJsonList);
                    FileUtils.WriteFile(FileUtils.GetFilePath(exportPath, "Releves.json"), surveysJSONStr);
                    sortedSurveyJsonList.Clear();
                    sortedSurveyJsonList = null;

                    // The unsorted list is passed on only to drive the next step, which ignores it
                    // and loads the tour again.
                    return surveysJSON;
                })
                .SelectMany(_ => tourManager.LoadTour(tourId))
                .SelectMany(tourEntity => _workListManager.CreateWorkListJSON(tourEntity.WorkListId))
                .Select(workListJson =>
                {
                    // A null work list result writes no WorkList.json, but the chain still goes on
                    // to the itineraries.
                    if (workListJson != null)
                    {
                        var workListJsonStr = JsonConvert.SerializeObject(workListJson);
                        FileUtils.WriteFile(FileUtils.GetFilePath(exportPath, "WorkList.json"), workListJsonStr);
                    }

                    return workListJson;
                })
                .SelectMany(c =>
                {
                    // The work list value is ignored. This step exists so that the itineraries are
                    // written after WorkList.json.
                    return itineraryManager.LoadItineraries(tourId)
                        .Select(itineraries =>
                        {
                            // This step also builds the archive. It empties the archives folder
                            // first, because ZipFile.CreateFromDirectory throws if the target file
                            // already exists. It zips the whole export folder and deletes that
                            // folder at the end.
                            var itinerariesJSONStr = JsonConvert.SerializeObject(itineraries);
                            FileUtils.WriteFile(FileUtils.GetFilePath(exportPath, "Itineraires.json"), itinerariesJSONStr);

                            // REMOVING ARCHIVES FOLDER
                            FileUtils.DeleteDir(FileUtils.GetDirPath(FileUtils.GetArchivesDirectory()));
                            // ARCHIVE
                            ZipFile.CreateFromDirectory(FileUtils.GetDirPath(exportPath), FileUtils.GetArchivePath(archiveName));
                            // MOVE TO DOWNLOAD IF GOOD DEVICE
                            if (Device.RuntimePlatform == Device.Android & exportToDownload)
                            {
                                // The single & evaluates both bool operands, and the result is the
                                // same as with &&.
                                FileUtils.AddToDownloadsFiles(FileUtils.GetArchivePath(archiveName), FileUtils.GetScoutDirectory());
                            }
                            // REMOVING EXPORT FOLDER
                            FileUtils.DeleteDir(FileUtils.GetDirPath(exportPath));

                            // The itineraries are returned only so that the next SelectMany can
                            // replace them with archiveName, which is the only value callers
                            // receive.
                            return itineraries;
                        })
                        .SelectMany(_ => Observable.Return(archiveName));
                });
        }
    }
}
