/*
 * Manages one space folder. Initialize loads or creates its info, builds read-write and read-only
 * SQL Server Compact connection strings for space.db, and opens the database. It then sets up the
 * file data store, migrates version-2 spaces and starts full-text search. Each data context handed
 * out reports changes, saves, writes and its own disposal back through callbacks. A lock-guarded
 * count of open contexts turns a file watcher on space.db off while any context is open and back
 * on when none remain. Outside changes then appear on the change stream as unknown changes.
 * Deleted snapshots are batched, and their stored content is removed once no snapshot still uses
 * it.
 */
namespace Flashback.Application
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.Contracts;
  using System.IO;
  using System.Linq;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;
  using System.Reactive.Subjects;
  using System.Security.Cryptography;

  using Flashback.Application.Migrations.Space2to3;
  using Flashback.Application.Search;
  using Flashback.Application.SpaceDataContextTransforms;
  using Flashback.Application.Spaces;
  using Flashback.Common;
  using Flashback.Entities.DataContext;

  using Newtonsoft.Json;

  public class Space : ISpace, IDisposable
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigurationManager configurationManager;

    /// <summary>
    /// BeforeSaveHandler runs these in this order before every save.
    /// </summary>
    protected ISpaceDataContextTransform[] dataContextTransforms =
      {
        new UnusedLinkDeletionTransform(),
        new RevisionSetterTransform(),
        new ThombstoneAdderTransform()
      };

    /// <summary>
    /// Guards both counters and the watcher toggle that depends on the context count.
    /// </summary>
    private readonly object dbStatLock = new object();

    private readonly CompositeDisposable disposable = new CompositeDisposable();

    private readonly string indexPath;

    /// <summary>
    /// Used only to write spaceInfo on Dispose. Type names and object reference ids are embedded in
    /// the output.
    /// </summary>
    private readonly JsonSerializer serializer = new JsonSerializer
                                                   {
                                                     PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                                                     TypeNameHandling = TypeNameHandling.Objects,
                                                     Formatting = Formatting.Indented,
                                                     Binder = ShortTypeBinder.Instance
                                                   };

    /// <summary>
    /// Carries changes reported by data contexts and UnknownSpaceChanges from the file watcher.
    /// Initialize also subscribes to it to clean up after deletions.
    /// </summary>
    private readonly Subject<SpaceChanges> spaceChangesObservable = new Subject<SpaceChanges>();

    private readonly string spaceInfoFile;

    /// <summary>
    /// Data contexts handed out and not yet disposed. ToggleFileSystemWatcher reads this count.
    /// </summary>
    private int activeDbContexts;

    /// <summary>
    /// Incremented and decremented through DbIsBeingWrittenHandler as contexts report writing.
    /// </summary>
    private int activeDbWriters;

    private FileSystemWatcher fileSystemWatcher;

    private string readOnlyconnectionString;

    private string readWriteConnectionString;

    private SpaceInfo spaceInfo;

    public Space(string localPath, string indexPath, IConfigurationManager configurationManager)
    {
      Contract.Requires(!string.IsNullOrEmpty(localPath));
      Contract.Requires(!string.IsNullOrEmpty(indexPath));

      this.LocalPath = localPath;
      this.indexPath = indexPath;
      this.configurationManager = configurationManager;

      this.spaceInfoFile = Path.Combine(localPath, "SpaceInfo.txt");
    }

    public string LocalPath { get; }

    public virtual void Dispose()
    {
      // Persists the space info, then stops file events and the searcher. All three are set up by
      // Initialize, so this relies on Initialize having run.
      this.serializer.SerializeToFile(this.spaceInfoFile, this.spaceInfo);

      this.fileSystemWatcher.EnableRaisingEvents = false;
      this.Searcher.Stop();
    }

    public Guid Id
    {
      get
      {
        // Id checks for initialization. Name does not, and fails with a null reference before
        // Initialize.
        if (this.spaceInfo == null)
        {
          throw new InvalidOperationException("Space not initialized");
        }

        return this.spaceInfo.Id;
      }
    }

    public string Name
    {
      get
      {
        return this.spaceInfo.Name;
      }
      set
      {
        this.spaceInfo.Name = value;
      }
    }

    public IFileDataStore DataStore { get; protected set; }

    public SpaceType SpaceType
    {
      get
      {
        // Matching is exact and case-sensitive. "History" and "Personal" map to their types, and
        // every other name, including a renamed space, gives Other.
        if (Name == "History")
        {
          return SpaceType.History;
        }

        if (Name == "Personal")
        {
          return SpaceType.Personal;
        }

        return SpaceType.Other;
      }
    }

    public IFullTextSearcher Searcher { get; private set; }

    public IObservable<SpaceChanges> SpaceChangedObservable
    {
      get
      {
        return this.spaceChangesObservable;
      }
    }

    public SpaceDataContext GetReadOnlyDataContext()
    {
      return GetDataContext(true);
    }

    public SpaceDataContext GetReadWriteDataContext()
    {
      return GetDataContext(false);
    }

    public SpaceDataContext GetDataContext(bool readOnly)
    {
      // The count rises before the context exists, so the watcher is already off while it is open.
      // OnDataContextDisposed brings the matching decrement, so a context that is never disposed
      // leaves the watcher off.
      lock (this.dbStatLock)
      {
        this.activeDbContexts++;
        ToggleFileSystemWatcher();
      }

      // The temp folder the connection strings use is checked at most every 30 seconds and
      // recreated if missing. The first call always checks, because the last check starts at
      // MinValue.
      if ((DateTime.Now - this.lastTempPathCheck) > TimeSpan.FromSeconds(30))
      {
        this.lastTempPathCheck = DateTime.Now;
        if (!Directory.Exists(this.configurationManager.RuntimeTempFolder))
        {
          Log.Error("Runtime temp folder is missing. Recreating.");
          Directory.CreateDirectory(this.configurationManager.RuntimeTempFolder);
        }
      }

      return new SpaceDataContext(
        readOnly ? this.readOnlyconnectionString : this.readWriteConnectionString,
        this.ChangesHandler,
        this.BeforeSaveHandler,
        this.DbIsBeingWrittenHandler,
        this.OnDataContextDisposed,
        this.Name);
    }

    private DateTime lastTempPathCheck = DateTime.MinValue;

    public virtual void Initialize()
    {
      if (!Directory.Exists(LocalPath))
      {
        Directory.CreateDirectory(LocalPath);
      }

      Log.Debug("Loading space: {0}", this.spaceInfoFile);

      // With no saved info, the space gets a new id, the folder's name and version 3, and is saved
      // at once. For example, a folder ending in Personal becomes the Personal space type.
      this.spaceInfo = SpaceInfo.LoadFromFolder(this.LocalPath);
      if (this.spaceInfo == null)
      {
        this.spaceInfo = new SpaceInfo { Id = Guid.NewGuid(), Name = Path.GetFileName(this.LocalPath), Version = 3 };
        this.spaceInfo.SaveToFolder(this.LocalPath);
      }

      // Initialize ssdb
      var connectionStringBuilder =
        new System.Data.SqlServerCe.SqlCeConnectionStringBuilder { DataSource = Path.Combine(LocalPath, "space.db"), TempFilePath = this.configurationManager.RuntimeTempFolder };
      this.readWriteConnectionString = connectionStringBuilder.ToString();

      // Same data source and temp path, opened in read-only mode for GetReadOnlyDataContext.
      connectionStringBuilder.FileMode = "Read Only";
      this.readOnlyconnectionString = connectionStringBuilder.ToString();

      Directory.CreateDirectory(connectionStringBuilder.TempFilePath);

      // This context opens before the watcher exists, so ToggleFileSystemWatcher skips it. With
      // force false, the database initializer runs only if it has not yet run for this context
      // type.
      using (var dataContext = this.GetReadWriteDataContext())
      {
        Log.Debug("Initializing db");
        dataContext.Database.Initialize(false);

        Log.Debug(
          "Loaded space with {0} snapshots, {1} links, {2} topics. Space location: {3}",
          dataContext.Snapshots.Count(),
          dataContext.Links.Count(),
          dataContext.Topics.Count(),
          this.LocalPath);
        dataContext.SaveChanges();
      }

      // Construct static data store
      CreateAndInitializeDataStore();

      // The index lives in indexPath\V3\<id as 32 hex digits>. Only the migration below reads the
      // V2 folder with the same id.
      var indexFolder = Path.Combine(this.indexPath, "V3", this.Id.ToString("N"));
      Directory.CreateDirectory(indexFolder);

      // Migration runs after the database and data store are ready. The version becomes 3 and is
      // saved only after MigrateSpace returns, so the file keeps version 2 if it throws.
      if (this.spaceInfo.Version == 2)
      {
        Log.Info("Migrating space to V3");
        var migrator = new SpaceV2ToV3Migrator();
        var oldFtsFolder = Path.Combine(this.indexPath, "V2", this.Id.ToString("N"));
        migrator.MigrateSpace(this, oldFtsFolder);
        Log.Info("Migration complete");

        this.spaceInfo.Version = 3;
        this.spaceInfo.SaveToFolder(this.LocalPath);
      }

      this.Searcher = new FullTextSearcher(indexFolder, this);
      this.Searcher.Start();

      // Only Changed events for space.db are raised. Errors, such as a full internal buffer, are
      // also published as unknown changes.
      this.fileSystemWatcher = new FileSystemWatcher(LocalPath, "space.db");
      this.fileSystemWatcher.InternalBufferSize = 64000;
      this.fileSystemWatcher.Changed += this.OnFileSystemWatcherEvent;
      this.fileSystemWatcher.Error += this.OnFileSystemWatcherError;
      this.fileSystemWatcher.EnableRaisingEvents = true;

      // Only change sets with deletions pass. They are gathered in five-second windows, empty
      // windows are dropped, and each window's deleted snapshots are flattened into one array. For
      // example, sets deleting 2 and 3 snapshots give one call with 5.
      this.spaceChangesObservable.Where(c => c.Snapshots.Deleted.Length > 0)
        .Buffer(TimeSpan.FromSeconds(5))
        .Where(b => b.Count > 0)
        .Select(b => b.SelectMany(c => c.Snapshots.Deleted).ToArray())
        .SubscribeWithExceptionLog(Log, this.OnSnapshotsDeleted)
        .DisposeWith(this.disposable);
    }

    /// <summary>
    /// Virtual so a derived space can supply another store. It runs after the database is
    /// initialized and before migration.
    /// </summary>
    protected virtual void CreateAndInitializeDataStore()
    {
      this.DataStore = new FileDataStore(Path.Combine(LocalPath, "Data"));
      this.DataStore.Initialize();
    }

    private void OnDataContextDisposed()
    {
      lock (this.dbStatLock)
      {
        this.activeDbContexts--;
        ToggleFileSystemWatcher();
      }
    }

    /// <summary>
    /// Events are switched off when the count is 1 and on when it is 0, and higher counts leave the
    /// state unchanged. Example: open A (1, off), open B (2), dispose A (1, off), dispose B (0,
    /// on).
    /// </summary>
    private void ToggleFileSystemWatcher()
    {
      if (this.fileSystemWatcher != null)
      {
        if (this.activeDbContexts == 1)
        {
          this.fileSystemWatcher.EnableRaisingEvents = false;
        }

        if (this.activeDbContexts == 0)
        {
          this.fileSystemWatcher.EnableRaisingEvents = true;
        }
      }
    }

    private void DbIsBeingWrittenHandler(bool isWritten)
    {
      lock (this.dbStatLock)
      {
        if (isWritten)
        {
          this.activeDbWriters++;
        }
        else
        {
          this.activeDbWriters--;
        }
      }
    }

    private void BeforeSaveHandler(SpaceDataContext spaceDataContext)
    {
      // Run through the changes so that our transforms can detect all changes.
      spaceDataContext.ChangeTracker.DetectChanges();

      // Each transform sees the changes made by earlier ones, because detection runs again after
      // any transform reports a change.
      foreach (ISpaceDataContextTransform transformChangesOnDataContext in this.dataContextTransforms)
      {
        if (transformChangesOnDataContext.Process(spaceDataContext))
        {
          // If something was changed, run through the changes again
          spaceDataContext.ChangeTracker.DetectChanges();
        }
      }
    }

    private void ChangesHandler(SpaceChanges spaceChanges)
    {
      this.spaceChangesObservable.OnNext(spaceChanges);
    }

    /// <summary>
    /// Stored content is deleted only for hashes that no remaining snapshot references. For
    /// example, deleting snapshots with hashes a, a and b while another snapshot still has b
    /// removes only a. Null hashes never reach Delete.
    /// </summary>
    private void OnSnapshotsDeleted(Snapshot[] deletedSnapshots)
    {
      var deletedHashes = new HashSet<string>(deletedSnapshots.Select(s => s.DocumentContentHash));
      string[] unusedHashes;
      using (var dataContext = this.GetReadOnlyDataContext())
      {
        // This runs in the database and finds which of the deleted hashes surviving snapshots
        // still use.
        var usedHashes = dataContext.Snapshots.Where(s => deletedHashes.Contains(s.DocumentContentHash)).Select(s => s.DocumentContentHash).Distinct();
        var hashes = new HashSet<string>(usedHashes);

        unusedHashes = deletedHashes.Except(hashes).Where(h => h != null).ToArray();
      }

      if (unusedHashes.Length > 0)
      {
        Log.Trace("Removing {0} unused hashes", unusedHashes.Length);
        foreach (var hash in unusedHashes)
        {
          this.DataStore.Delete(hash);
        }
      }
    }

    private void OnFileSystemWatcherError(object sender, ErrorEventArgs e)
    {
      Log.Debug("File system watcher error occurred");
      // Watcher events say nothing about what changed, so both handlers publish the generic
      // UnknownSpaceChanges.
      this.spaceChangesObservable.OnNext(SpaceChanges.UnknownSpaceChanges);
    }

    private void OnFileSystemWatcherEvent(object sender, FileSystemEventArgs e)
    {
      Log.Trace("File system watcher event occurred");
      this.spaceChangesObservable.OnNext(SpaceChanges.UnknownSpaceChanges);
    }
  }
}
