/*
 * Records salted hashes of document locators each time a document is observed, and scores locators
 * from those records. Start creates a timer and runs setup in the background. Setup opens a SQL
 * Server Compact file in the data folder, begins a long-lived transaction and loads or creates the
 * salt. Saves run inside that transaction; the timer commits it every minute when there were
 * notifications and then opens a new one. Stop waits for setup, commits and disposes. Until setup
 * has completed, notifications are dropped and scores are 0.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Threading;
using Flashback.Application.Statistics.DB;
using Flashback.Common;
using Flashback.Entities.Old;
using NLog;

namespace Flashback.Application.Statistics
{
    public class DocumentStatisticsManager : IDocumentStatisticsManager, IService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationManager configurationManager;
        /// <summary>
        /// Counts notification calls, not records, since the last commit; it is only compared with
        /// zero.
        /// </summary>
        private long changesSinceLastCommit;
        /// <summary>
        /// Loaded or created during setup; supplies the salt.
        /// </summary>
        private Configuration configuration;
        private DocumentStatisticsDb db;
        private DispatcherTimer timer;
        /// <summary>
        /// Open transaction that every save joins; the tick and Stop commit it.
        /// </summary>
        private System.Data.Entity.DbContextTransaction transaction;
        /// <summary>
        /// Its status gates the public read and write methods.
        /// </summary>
        private Task startTask;

        public DocumentStatisticsManager(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public void NotifyOnDocumentObserved(ILocator[] locators, bool isManuallyRecorded)
        {
            // Calls before the background start has succeeded are dropped, so observations made
            // during startup, or after a start that failed, are never recorded.
            if (startTask.Status != TaskStatus.RanToCompletion)
            {
                Log.Trace("DocumentStatisticsManager is not started yet");
                return;
            }

            // One timestamp for all locators in a call.
            DateTime date = DateTime.UtcNow;
            foreach (ILocator locator in locators)
            {
                var locatorRecord = new LocatorRecord
                {
                    Date = date, 
                    IsManuallyRecorded = isManuallyRecorded, 
                    LocatorHash = GetSaltedHash(locator)
                };
                db.LocatorRecords.Add(locatorRecord);
            }

            // The rows are written inside the open transaction, so they are committed only at the
            // next tick or at Stop.
            db.SaveChanges();
            changesSinceLastCommit ++;
        }

        public double GetRelevanceScore(ILocator[] locators)
        {
            if (startTask.Status != TaskStatus.RanToCompletion)
            {
                return 0;
            }

            string[] hashes = locators.Select(GetSaltedHash).ToArray();
            // Multiplies one factor per matching record, starting from 1: 5 for a manual record,
            // 0.5 for an automatic one, capped at 10. Example: two manual records and one
            // automatic give 1*5*5*0.5 = 12.5, returned as 10; no matches give 1; one automatic
            // gives 0.5. AsEnumerable runs the product in memory.
            return Math.Min(db.LocatorRecords
                .Where(r => hashes.Contains(r.LocatorHash))
                .Select(r => r.IsManuallyRecorded ? 5 : 0.5)
                .AsEnumerable()
                .Aggregate(1d, (x, y) => x * y), 10d);
        }

        public void Start()
        {
            // Created here because setup starts it once it has finished.
            timer = new DispatcherTimer();
            timer.Tick += TimerOnTick;
            timer.Interval = TimeSpan.FromSeconds(60);
            startTask = StartAsync();
        }

        public Task StartAsync()
        {
            return Task.Run(() =>
            {
                var connectionStringBuilder = new SqlCeConnectionStringBuilder();
                // Uses the file history.db inside the configured data folder.
                connectionStringBuilder.DataSource = Path.Combine(configurationManager.DataFolder, "history.db");

                db = new DocumentStatisticsDb(connectionStringBuilder.ToString());
                db.Database.CreateIfNotExists();
                // This transaction also covers the salt insert below.
                transaction = db.Database.BeginTransaction();

                // The salt is created once per database as a random GUID of 32 hex digits; later
                // runs reuse the first row, so hashes stay comparable across runs.
                if (!db.Configurations.Any())
                {
                    configuration = new Configuration
                    {
                        Salt = Guid.NewGuid().ToString("N")
                    };
                    db.Configurations.Add(configuration);
                    db.SaveChanges();
                }
                else
                {
                    configuration = db.Configurations.First();
                }

                // Started only after setup, so a tick always finds an open transaction.
                timer.Start();
                Log.Debug("DocumentStatisticsManager StartAsync completed");
            });
        }

        public void Stop()
        {
            // A startup still running is waited for, so what it opens is committed and disposed
            // here; after a failed startup there is nothing to commit or dispose.
            try
            {
                startTask.Wait();
            }
            catch (AggregateException)
            {
                // not started
                return;
            }

            // The final commit keeps the changes made since the last tick.
            timer.Stop();
            transaction.Commit();
            changesSinceLastCommit = 0;
            db.Dispose();
        }

        private string GetSaltedHash(ILocator locator)
        {
            // Hashes the locator value followed by the salt; this needs the configuration loaded,
            // which the startup gate ensures for public callers.
            return SecurityUtils.GetHash256(locator.Value + configuration.Salt);
        }

        /// <summary>
        /// Runs every 60 seconds. It commits only if a notification happened, then opens a fresh
        /// transaction for later saves.
        /// </summary>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            if (changesSinceLastCommit > 0)
            {
                transaction.Commit();
                changesSinceLastCommit = 0;
                transaction = db.Database.BeginTransaction();
            }
        }
    }
}
