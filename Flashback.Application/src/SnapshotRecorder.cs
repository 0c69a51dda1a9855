namespace Flashback.Application
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reactive.Concurrency;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;
  using System.Reactive.Subjects;
  using System.Threading;
  using System.Threading.Tasks;

  using Flashback.Application.ContentFilter;
  using Flashback.Application.EventProcessors;
  using Flashback.Application.Recorder;
  using Flashback.Application.SnapshotTransforms;
  using Flashback.Application.Statistics;
  using Flashback.Common;
  using Flashback.Contexts.Applications;
  using Flashback.Entities.DataContext;

  /// <summary>
  /// Captures the document in front into the capture target space on request, and records the
  /// documents the user watches into the History space. Both go through one snapshot heap, which
  /// joins snapshots into topics by their links; the space updaters write the heap's changes:
  /// all of it into History, and into a capture target space the manual snapshots with the
  /// snapshots of their topics.
  /// </summary>
  public class SnapshotRecorder : ISnapshotRecorder
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IActiveDocumentManager activeDocumentManager;

    private readonly ISpaceManager spaceManager;

    private readonly IFileDataStoreProvider fileDataStoreProvider;

    private readonly IConfigurationManager configurationManager;

    private readonly IContentFilter contentFilter;

    private readonly IDocumentStatisticsManager documentStatisticsManager;

    private readonly IHistoryAnalyzer historyAnalyzer;

    private readonly ISnapshotTransform[] snapshotTransforms;

    private readonly Subject<SnapshotCapturePlan> snapshotManuallyCapturingObservable = new Subject<SnapshotCapturePlan>();

    private readonly Dictionary<Guid, SpaceUpdater> spaceUpdaters = new Dictionary<Guid, SpaceUpdater>();

    private readonly object heapLock = new object();

    private CompositeDisposable subscriptions;

    private AutoRefreshedSettings<HistoryRecordingSettings> settings;

    private CondensedSnapshotHeap heap;

    private HistorySpaceUpdater historySpaceUpdater;

    public SnapshotRecorder(
      IActiveDocumentManager activeDocumentManager,
      ISpaceManager spaceManager,
      IFileDataStoreProvider fileDataStoreProvider,
      IConfigurationManager configurationManager,
      IContentFilter contentFilter,
      IDocumentStatisticsManager documentStatisticsManager,
      IHistoryAnalyzer historyAnalyzer,
      ISnapshotTransform[] snapshotTransforms)
    {
      this.activeDocumentManager = activeDocumentManager;
      this.spaceManager = spaceManager;
      this.fileDataStoreProvider = fileDataStoreProvider;
      this.configurationManager = configurationManager;
      this.contentFilter = contentFilter;
      this.documentStatisticsManager = documentStatisticsManager;
      this.historyAnalyzer = historyAnalyzer;
      this.snapshotTransforms = snapshotTransforms;
    }

    public IObservable<SnapshotCapturePlan> SnapshotManuallyCapturingObservable => this.snapshotManuallyCapturingObservable;

    public void Start()
    {
      this.settings = this.configurationManager.GetAutoRefreshedSettings<HistoryRecordingSettings>();
      // A document watched again within the repeated-save interval is not recorded again.
      this.heap = new CondensedSnapshotHeap(this.settings.Value.AutoRecordedSnapshotRepeatedSaveInterval);
      this.historySpaceUpdater = new HistorySpaceUpdater(this.spaceManager.HistorySpace, this.configurationManager) { ContentSourceSpace = this.spaceManager.HistorySpace };
      this.spaceManager.SpaceClosing += this.OnSpaceClosing;

      this.subscriptions = new CompositeDisposable();
      this.activeDocumentManager.DocumentIsWatchedByUserObservable
        .Where(s => s != null)
        .ObserveOn(TaskPoolScheduler.Default)
        .SubscribeWithExceptionLog(Log, this.RecordWatchedDocument)
        .DisposeWith(this.subscriptions);
      this.historyAnalyzer.SnapshotImplicitRelationDetected
        .ObserveOn(TaskPoolScheduler.Default)
        .SubscribeWithExceptionLog(Log, this.AttachLink)
        .DisposeWith(this.subscriptions);
    }

    public void Stop()
    {
      this.spaceManager.SpaceClosing -= this.OnSpaceClosing;
      this.subscriptions?.Dispose();
    }

    public Task<SnapshotCaptureAndSavePlan> CaptureFullSnapshotToCaptureTargetSpace(bool useExistingClipboardContent, Action<SnapshotWithLinks> onBeforeSave = null)
    {
      // The capture target is never the History space: the space manager keeps it elsewhere.
      var targetSpace = this.spaceManager.CaptureTargetSpace;
      var capture = this.activeDocumentManager.GetSnapshot(
        new CaptureParameters { UseExistingClipboardContent = useExistingClipboardContent },
        this.fileDataStoreProvider.GetActiveDataStore(),
        true,
        CancellationToken.None);
      var plan = new SnapshotCaptureAndSavePlan(capture);
      this.snapshotManuallyCapturingObservable.OnNext(plan);

      // The note callback may block until the user closes the note, so it runs on a pool thread.
      Task.Run(() => this.SaveManualCapture(plan, targetSpace, onBeforeSave));
      return Task.FromResult(plan);
    }

    private void SaveManualCapture(SnapshotCaptureAndSavePlan plan, ISpace targetSpace, Action<SnapshotWithLinks> onBeforeSave)
    {
      try
      {
        var snapshot = plan.CaptureStage.Task.Result;
        this.Transform(snapshot);
        onBeforeSave?.Invoke(snapshot);
        lock (this.heapLock)
        {
          var kept = this.Attach(snapshot);
          if (!this.spaceUpdaters.TryGetValue(targetSpace.Id, out var updater))
          {
            this.spaceUpdaters[targetSpace.Id] = updater = new SpaceUpdater(targetSpace) { ContentSourceSpace = this.spaceManager.HistorySpace };
          }

          updater.AddForceSavedSnapshot(kept);
          this.ApplyChanges();
        }

        // The heap keeps only links between snapshots; a captured page keeps all its links.
        using (var context = targetSpace.GetReadWriteDataContext())
        {
          context.Links.AddIfNotExist(snapshot.Links, l => l.Key);
          context.SaveChanges();
        }

        plan.SaveStage.Complete(snapshot);
        this.documentStatisticsManager.NotifyOnDocumentObserved(snapshot.Locators.ToArray(), true);
        plan.ProcessingStage.Complete(snapshot);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Saving the captured snapshot failed");
        plan.Fail(ex is AggregateException ? ex.InnerException : ex);
      }
    }

    private void RecordWatchedDocument(SnapshotWithLinks watched)
    {
      var recordingSettings = this.settings.Value;
      if (!recordingSettings.RecordHistory || !IsRecorded(watched, recordingSettings) || this.contentFilter.IsAnyOfTheLocatorsForbidden(watched.Locators.ToArray()))
      {
        return;
      }

      var capture = this.activeDocumentManager.GetSnapshot(new CaptureParameters { IsAutoRecorded = true }, this.spaceManager.HistorySpace.DataStore, true, CancellationToken.None);
      var snapshot = capture.CaptureStage.Task.Result;
      this.Transform(snapshot);
      lock (this.heapLock)
      {
        this.Attach(snapshot);
        this.ApplyChanges();
      }

      this.documentStatisticsManager.NotifyOnDocumentObserved(snapshot.Locators.ToArray(), false);
      capture.ProcessingStage.Complete(snapshot);
    }

    private void AttachLink(Link link)
    {
      lock (this.heapLock)
      {
        this.heap.AttachLink(link);
        this.ApplyChanges();
      }
    }

    /// <summary>Adds the snapshot and its links to the heap and returns the snapshot the heap keeps.</summary>
    private Snapshot Attach(SnapshotWithLinks snapshot)
    {
      var kept = snapshot.CloneWithoutTopic();
      this.heap.AttachSnapshot(kept);
      foreach (var link in snapshot.Links ?? Enumerable.Empty<Link>())
      {
        this.heap.AttachLink(link);
      }

      return kept;
    }

    private void ApplyChanges()
    {
      var state = this.heap.GetWorkingState();
      this.historySpaceUpdater.ApplyChanges(state);
      foreach (var updater in this.spaceUpdaters.Values)
      {
        updater.ApplyChanges(state);
      }
    }

    private void Transform(SnapshotWithLinks snapshot)
    {
      foreach (var transform in this.snapshotTransforms)
      {
        transform.Transform(snapshot);
      }
    }

    private void OnSpaceClosing(object sender, ValueEventArgs<ISpace> e)
    {
      lock (this.heapLock)
      {
        this.spaceUpdaters.Remove(e.Value.Id);
      }
    }

    private static bool IsRecorded(Snapshot snapshot, HistoryRecordingSettings settings)
    {
      switch (snapshot.Type)
      {
        case SnapshotType.BrowserPage:
        case SnapshotType.BrowserSearch:
          return settings.RecordWebPages;
        case SnapshotType.Email:
          return settings.RecordEmails;
        case SnapshotType.FileExplorer:
          return settings.RecordLocalFiles;
        default:
          // Passing windows only feed the link detectors.
          return false;
      }
    }
  }
}
