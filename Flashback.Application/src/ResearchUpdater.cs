/*
 * Keeps a space manager, an active document manager and a snapshot recorder, and narrows
 * document-change events down to snapshots that may be saved for research. Start does nothing.
 * Stop disposes the shared subscription set.
 */
namespace Flashback.Application
{
  using System.Diagnostics.Contracts;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;

  using Flashback.Common;
  using Flashback.Entities.DataContext;
  using Flashback.Entities.Old;

  using NLog;

  /// <summary>
  /// This service is responsible for making research updates to
  /// </summary>
  public class ResearchUpdater : IResearchUpdater, IService
  {
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly IActiveDocumentManager activeDocumentManager;

    private readonly int maxDistanceToManualSnapshot = 3;

    private readonly ISpaceManager spaceManager;

    /// <summary>
    /// Disposed by Stop. Rx disposes anything added to it after that at once.
    /// </summary>
    private readonly CompositeDisposable subscriptions = new CompositeDisposable();

    private ISnapshotRecorder snapshotRecorder;

    public ResearchUpdater(ISpaceManager spaceManager, IActiveDocumentManager activeDocumentManager, ISnapshotRecorder snapshotRecorder)
    {
      this.spaceManager = spaceManager;
      this.activeDocumentManager = activeDocumentManager;
      this.snapshotRecorder = snapshotRecorder;
    }

    public void Start()
    {
    }

    public void Stop()
    {
      this.subscriptions.Dispose();
    }

    private void OnDocumentIsWatchedByUser(object sender, DocumentChangedEventHandlerArgs e)
    {
      // All three must hold: the content filter did not block the document, a quick snapshot
      // exists, and it was recorded automatically. Manually taken snapshots are ignored here.
      if ((e.BlockedByContentFilter == false) && (e.QuickSnapshot != null) && e.QuickSnapshot.IsAutoRecorded)
      {
        this.SaveSnapshotWhenItRelatesToResearch(e.Document, e.QuickSnapshot);
      }
    }

    private void SaveSnapshotWhenItRelatesToResearch(Document doc, DocumentSnapshot newSnapshot)
    {
    }
  }
}
