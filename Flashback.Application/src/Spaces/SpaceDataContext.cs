/*
 * Entity Framework context over snapshots, links, locators, topics and tombstones that wraps every
 * save with optional callbacks and logging. Before writing, it runs the before-save callback and
 * captures the added, modified and deleted Snapshot, Link and Topic entries. It then traces them,
 * logs validation errors and raises the write-in-progress callback with true, then false once the
 * save ends, even if it fails. Only a successful save passes the captured changes to the changes
 * callback. The Database.Log hook keeps the last SQL statement so that a failed save can log it
 * next to the pending changes.
 */
namespace Flashback.Application.Spaces
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.ModelConfiguration;
    using System.Data.Entity.Validation;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Flashback.Entities.DataContext;

    using NLog;

    public class SpaceDataContext : DbContext
    {
        public SpaceDataContext()
        {
            this.Initialize();
        }

        public SpaceDataContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
            this.Initialize();
        }

        /// <summary>
        /// Full constructor; name only labels this context in log messages and may stay null.
        /// </summary>
        public SpaceDataContext(
            string nameOrConnectionString, 
            Action<SpaceChanges> changesHandler, 
            Action<SpaceDataContext> beforeSaveHandler, 
            Action<bool> dbIsBeingWrittenHandler, 
            Action disposedHandler, 
            string name = null)
            : base(nameOrConnectionString)
        {
            this.changesHandler = changesHandler;
            this.beforeSaveHandler = beforeSaveHandler;
            this.dbIsBeingWrittenHandler = dbIsBeingWrittenHandler;
            this.disposedHandler = disposedHandler;
            this.name = name;

            this.Initialize();
        }

        /// <summary>
        /// Wraps an existing connection; the write-in-progress callback, disposed callback and name
        /// stay null here, so those notifications are skipped.
        /// </summary>
        public SpaceDataContext(
            DbConnection existingConnection, 
            bool contextOwnsConnection, 
            Action<SpaceChanges> changesHandler = null, 
            Action<SpaceDataContext> beforeSaveHandler = null)
            : base(existingConnection, contextOwnsConnection)
        {
            this.changesHandler = changesHandler;
            this.beforeSaveHandler = beforeSaveHandler;

            this.Initialize();
        }

        /// <summary>
        /// Eager-loads each snapshot's Locators so callers get them without lazy loading.
        /// </summary>
        public IQueryable<Snapshot> SnapshotWithLocators
        {
            get
            {
                return Snapshots.Include(s => s.Locators);
            }
        }

        public DbSet<Snapshot> Snapshots { get; set; }

        public DbSet<Link> Links { get; set; }

        public DbSet<Locator> Locators { get; set; }

        public DbSet<Topic> Topics { get; set; }

        public DbSet<Tombstone> Tombstones { get; set; }

        public override int SaveChanges()
        {
            // Runs before the changes are captured, so any entities the callback adds, edits or
            // removes are part of what is reported.
            if (this.beforeSaveHandler != null)
            {
                this.beforeSaveHandler(this);
            }

            // Must come before the base save, because after a successful save the tracked entries
            // become Unchanged and GetChanges would return empty arrays.
            var changes = this.GetSpaceChanges();

            this.TraceChanges(changes);
            // Only logs; the save still goes ahead after this.
            this.LogValidationErrorsIfPresent();

            int referencesCount;
            this.NotifyDbIsBeingWritten(true);
            try
            {
                referencesCount = base.SaveChanges();
            }
            catch (Exception ex)
            {
                this.LogFailedSql(changes, ex);
                // Rethrows with the original stack, and the changes callback is not called for a
                // failed save.
                throw;
            }
            finally
            {
                // In finally so the false signal follows the true one on success and on failure
                // alike.
                this.NotifyDbIsBeingWritten(false);
            }

            // Sees the changes captured before the save, including entities that were deleted.
            if (this.changesHandler != null)
            {
                this.changesHandler(changes);
            }

            return referencesCount;
        }

        /// <summary>
        /// Delegates so both async overloads share one path.
        /// </summary>
        public override Task<int> SaveChangesAsync()
        {
            return this.SaveChangesAsync(CancellationToken.None);
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            if (this.beforeSaveHandler != null)
            {
                this.beforeSaveHandler(this);
            }

            var changes = this.GetSpaceChanges();

            this.TraceChanges(changes);
            this.LogValidationErrorsIfPresent();

            int referencesCount;
            this.NotifyDbIsBeingWritten(true);
            try
            {
                // Same order as the synchronous save, with the write-in-progress signal spanning
                // the awaited call.
                referencesCount = await base.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                this.LogFailedSql(changes, ex);
                throw;
            }
            finally
            {
                this.NotifyDbIsBeingWritten(false);
            }

            if (this.changesHandler != null)
            {
                this.changesHandler(changes);
            }

            return referencesCount;
        }

        private void Initialize()
        {
            // Receives every string the context writes to its database log.
            Database.Log = s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                    {
                        return;
                    }

                    // Skips connection open and close messages and lines starting with "--", so
                    // lastStatement holds statement text.
                    if (s.StartsWith("Open") || s.StartsWith("Close") || s.StartsWith("--"))
                    {
                        return;
                    }

                    // Overwritten on each statement, so only the most recent one survives for
                    // LogFailedSql.
                    this.lastStatement = s;

                    if (Log.IsTraceEnabled)
                    {
                        Log.Trace("SQL: " + s);
                    }
                };
        }

        private void LogFailedSql(SpaceChanges changes, Exception ex)
        {
            // Gated on trace but written at Debug level with the exception attached.
            if (Log.IsTraceEnabled)
            {
                var logString = new StringBuilder();
                logString.AppendLine(string.Format("Failed changes for '{0}':\r\n{1}", this.name, changes.DebugDump));
                logString.AppendLine(string.Format("Last SQL :'{0}'", this.lastStatement));
                Log.Debug(ex, logString.ToString());
            }
        }

        private void NotifyDbIsBeingWritten(bool isBeingWritten)
        {
            // Copies the field to a local before the null check and the call.
            var handler = this.dbIsBeingWrittenHandler;
            if (handler != null)
            {
                handler(isBeingWritten);
            }
        }

        private void TraceChanges(SpaceChanges changes)
        {
            // Skips the dump when nothing is pending, for example a save with only unchanged
            // entities.
            if (Log.IsTraceEnabled && changes.HasAny)
            {
                Log.Trace("Before save changes to {0}:\r\n{1}", this.name, changes.DebugDump);
            }
        }

        private void LogValidationErrorsIfPresent()
        {
            var logString = new StringBuilder();
            // GetValidationErrors validates the tracked entries; each result becomes one line of
            // entity and bracketed property messages.
            foreach (DbEntityValidationResult validationError in GetValidationErrors())
            {
                logString.AppendFormat(
                    "{0} - {1} \r\n",
                    validationError.Entry.Entity,
                    string.Join("; ", validationError.ValidationErrors.Select(e => "[" + e.PropertyName + "] " + e.ErrorMessage)));
            }

            // An empty builder means no errors, so nothing is logged.
            if (logString.Length != 0)
            {
                Log.Error("Validation errors in {0}:\r\n{1}", this.name, logString);
            }
        }

        /// <summary>
        /// Sorts tracked entries of T by state into three arrays; Detached and Unchanged are
        /// ignored. For example, one new Topic and two edited Topics give Added length 1, Modified
        /// length 2 and Deleted length 0.
        /// </summary>
        private Changes<T> GetChanges<T>()
            where T : class
        {
            var added = new List<T>();
            var updated = new List<T>();
            var removed = new List<T>();

            foreach (var entry in ChangeTracker.Entries<T>())
            {
                switch (entry.State)
                {
                    case System.Data.Entity.EntityState.Detached:
                        break;
                    case System.Data.Entity.EntityState.Unchanged:
                        break;
                    case System.Data.Entity.EntityState.Modified:
                        updated.Add(entry.Entity);
                        break;
                    case System.Data.Entity.EntityState.Deleted:
                        removed.Add(entry.Entity);
                        break;
                    case System.Data.Entity.EntityState.Added:
                        added.Add(entry.Entity);
                        break;
                }
            }

            return new Changes<T>
            {
                Added = added.ToArray(),
                Modified = updated.ToArray(),
                Deleted = removed.ToArray()
            };
        }

        /// <summary>
        /// Locator and Tombstone changes are not collected, so the changes callback never reports
        /// them.
        /// </summary>
        private SpaceChanges GetSpaceChanges()
        {
            return new SpaceChanges
            {
                Snapshots = this.GetChanges<Snapshot>(),
                Links = this.GetChanges<Link>(),
                Topics = this.GetChanges<Topic>()
            };
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            EntityTypeConfiguration<Locator> loc = modelBuilder.Entity<Locator>();
            // Locator has a composite key of SnapshotId plus UriHash, so the same hash may appear
            // under different snapshots.
            loc.HasKey(l => new { l.SnapshotId, l.UriHash });
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed callback runs after the base context has been released.
            base.Dispose(disposing);
            var handler = this.disposedHandler;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Set only by the constructors; all handler fields are optional and checked for null
        /// before use.
        /// </summary>
        private readonly Action<SpaceDataContext> beforeSaveHandler;

        private readonly Action<SpaceChanges> changesHandler;

        private readonly Action<bool> dbIsBeingWrittenHandler;

        private readonly Action disposedHandler;

        private readonly string name;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by the Database.Log hook and read only when a save fails.
        /// </summary>
        private string lastStatement;
    }
}
