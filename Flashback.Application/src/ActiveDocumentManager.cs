namespace Flashback.Application
{
  using System;
  using System.Reactive;
  using System.Reactive.Subjects;
  using System.Threading;
  using System.Threading.Tasks;

  using Flashback.Common;
  using Flashback.Contexts.Applications;
  using Flashback.Contexts.Screenshots;
  using Flashback.Entities.DataContext;

  /// <summary>
  /// Follows the document in front: every half second it asks the active application's adapter
  /// what its window shows. A document that stays in front for WatchDelay counts as watched.
  /// </summary>
  public class ActiveDocumentManager : IActiveDocumentManager
  {
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public static readonly TimeSpan WatchDelay = TimeSpan.FromSeconds(3);

    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly BehaviorSubject<IDesktopWindowAdapter> activeApplicationObservable = new BehaviorSubject<IDesktopWindowAdapter>(null);

    private readonly BehaviorSubject<SnapshotWithLinks> activeSnapshotObservable = new BehaviorSubject<SnapshotWithLinks>(null);

    private readonly Subject<SnapshotWithLinks> documentIsWatchedByUserObservable = new Subject<SnapshotWithLinks>();

    private readonly Subject<Unit> snapshotRetrievalFailedObservable = new Subject<Unit>();

    private readonly object pollLock = new object();

    private Timer timer;

    private DateTime activeSince;

    private bool watchReported;

    public ActiveDocumentManager(IActiveApplicationManager activeApplicationManager)
    {
      this.ActiveApplicationManager = activeApplicationManager;
    }

    public IActiveApplicationManager ActiveApplicationManager { get; }

    public Snapshot ActiveSnapshot => this.activeSnapshotObservable.Value;

    public IObservable<SnapshotWithLinks> DocumentIsWatchedByUserObservable => this.documentIsWatchedByUserObservable;

    public IObservable<SnapshotWithLinks> ActiveSnapshotObservable => this.activeSnapshotObservable;

    public IObservable<Unit> SnapshotRetrievalFailedObservable => this.snapshotRetrievalFailedObservable;

    public IObservable<IDesktopWindowAdapter> ActiveApplicationObservable => this.activeApplicationObservable;

    public void Start()
    {
      this.timer = new Timer(_ => this.Poll(), null, TimeSpan.Zero, PollInterval);
    }

    public void Stop()
    {
      this.timer?.Dispose();
    }

    public SnapshotCapturePlan GetSnapshot(CaptureParameters parameters, IFileDataStore dataStore, bool startCapture, CancellationToken ct)
    {
      var plan = new SnapshotCapturePlan();
      if (startCapture)
      {
        Task.Run(() => this.Capture(plan, parameters, dataStore, ct), ct).ContinueWith(t => plan.Fail(t.Exception?.InnerException ?? new OperationCanceledException()), TaskContinuationOptions.NotOnRanToCompletion);
      }

      return plan;
    }

    private void Capture(SnapshotCapturePlan plan, CaptureParameters parameters, IFileDataStore dataStore, CancellationToken ct)
    {
      var adapter = this.ActiveApplicationManager.ActiveDesktopWindowAdapter ?? this.ActiveApplicationManager.Update()
        ?? throw new InvalidOperationException("No application is in front");
      var snapshot = adapter.GetQuickSnapshot() ?? throw new InvalidOperationException("The window in front shows no document");
      snapshot.IsAutoRecorded = parameters.IsAutoRecorded;
      snapshot.CaptureLevel = parameters.CaptureLevel;

      if (parameters.CaptureScreenshot)
      {
        try
        {
          snapshot.ScreenshotImageHash = ScreenCapturer.CaptureWindow(adapter.Window, dataStore, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
          Log.Warn(ex, "Screenshot failed");
          plan.ScreenAndSelectionCaptureStage.AddProblem("The screenshot could not be taken: " + ex.Message, true);
        }
      }

      plan.ScreenAndSelectionCaptureStage.Complete(snapshot);
      ct.ThrowIfCancellationRequested();

      try
      {
        adapter.CaptureDocument(snapshot, parameters, dataStore, ct);
      }
      catch (Exception ex) when (!(ex is OperationCanceledException))
      {
        // The snapshot keeps what the quick look gave: its address, title and screenshot.
        Log.Warn(ex, "Document capture failed");
        plan.CaptureStage.AddProblem("The document could not be read completely: " + ex.Message, true);
      }

      plan.CaptureStage.Complete(snapshot);
    }

    private void Poll()
    {
      // A slow adapter may outlast the interval; the next tick then passes.
      if (!Monitor.TryEnter(this.pollLock))
      {
        return;
      }

      try
      {
        var adapter = this.ActiveApplicationManager.Update();
        if (adapter != this.activeApplicationObservable.Value)
        {
          this.activeApplicationObservable.OnNext(adapter);
        }

        SnapshotWithLinks snapshot = null;
        try
        {
          snapshot = adapter?.GetQuickSnapshot();
        }
        catch (Exception ex)
        {
          Log.Debug(ex, "Reading the active document failed");
          this.snapshotRetrievalFailedObservable.OnNext(Unit.Default);
        }

        if (snapshot?.PrimaryUri != this.activeSnapshotObservable.Value?.PrimaryUri)
        {
          this.activeSince = DateTime.UtcNow;
          this.watchReported = false;
          this.activeSnapshotObservable.OnNext(snapshot);
        }
        else if (snapshot != null && !this.watchReported && DateTime.UtcNow - this.activeSince >= WatchDelay)
        {
          this.watchReported = true;
          this.documentIsWatchedByUserObservable.OnNext(this.activeSnapshotObservable.Value);
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Following the active document failed");
      }
      finally
      {
        Monitor.Exit(this.pollLock);
      }
    }
  }
}
