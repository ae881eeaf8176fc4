/*
 * Opens one SQLite connection to the app's local database file and makes sure a table exists for
 * each of the seven entity types. The connection lives in a static lazy field, so every
 * ScoutDatabase instance shares it, and the file path is found through the platform file helper on
 * first access. Constructing an instance blocks until the table checks have run. A static flag
 * lets later instances skip them.
 */
using Scout.Core.File;
using Scout.Logic.Itinerary;
using Scout.Logic.Survey;
using Scout.Logic.Tour;
using Scout.Logic.WorkList;
using System;
using System.Threading.Tasks;
using System.Linq;
using SQLite;
using Xamarin.Forms;

namespace Scout.Core.Database
{
    public class ScoutDatabase
    {
        #region Fields
        /// <summary>
        /// Lazy in its default thread-safe mode builds the connection once, even if several threads
        /// read DbConnection first.
        /// </summary>
        private static readonly Lazy<SQLiteAsyncConnection> lazyInitializer = new Lazy<SQLiteAsyncConnection>(() =>
        {
            return new SQLiteAsyncConnection(
                DependencyService.Get<IFileHelper>().GetLocalFilePath(FileUtils.GetDatabasesDirectory(), DATABASE_NAME),
                DATABASE_FLAGS
            );
        });
        #endregion

        #region Properties
        public SQLiteAsyncConnection DbConnection
        {
            get { return lazyInitializer.Value; }
        }
        #endregion

        #region Constants
        const string DATABASE_NAME = "ScoutSQLite.db3";
        /// <summary>
        /// ReadWrite with Create opens the file, or creates it if it is missing. SharedCache lets
        /// connections share one cache.
        /// </summary>
        const SQLiteOpenFlags DATABASE_FLAGS =
            SQLiteOpenFlags.ReadWrite |
            SQLiteOpenFlags.Create |
            SQLiteOpenFlags.SharedCache;
        #endregion

        #region Constructor
        public ScoutDatabase()
        {
            // Waited for, so no query runs before the tables exist, and a failure reaches the caller.
            InitializeAsync().GetAwaiter().GetResult();
        }
        #endregion

        #region Database
        /// <summary>
        /// This flag is static, so all instances share it. It is set only after all seven checks
        /// succeed, so a failure leaves it false and the next constructor tries again.
        /// </summary>
        static bool initialized = false;

        async Task InitializeAsync()
        {
            if (!initialized)
            {
                // TableMappings holds only the types this connection has mapped so far, and the
                // match is on the short type name. On a new connection each check finds nothing,
                // so the create call runs.
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(TourEntity).Name))
                {
                    // ConfigureAwait(false) keeps each continuation off the caller's context. The
                    // constructor blocks on GetResult, so resuming on a blocked UI thread would
                    // never finish.
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(TourEntity)).ConfigureAwait(false);
                }
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(SurveyEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(SurveyEntity)).ConfigureAwait(false);
                }
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(SurveyWorkListEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(SurveyWorkListEntity)).ConfigureAwait(false);
                }
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(ItineraryEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(ItineraryEntity)).ConfigureAwait(false);
                }
                // WorkList
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(WorkListEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(WorkListEntity)).ConfigureAwait(false);
                }
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(ElementWorkListEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(ElementWorkListEntity)).ConfigureAwait(false);
                }
                if (!DbConnection.TableMappings.Any(m => m.MappedType.Name == typeof(ValueElementWorkListEntity).Name))
                {
                    await DbConnection.CreateTablesAsync(CreateFlags.None, typeof(ValueElementWorkListEntity)).ConfigureAwait(false);
                }

                initialized = true;
            }
        }
        #endregion
    }
}
