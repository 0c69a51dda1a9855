namespace Flashback.Application
{
  using Flashback.Application.ContentFilter;
  using Flashback.Application.Statistics;
  using Flashback.Common;
  using Flashback.Contexts.Applications;

  /// <summary>
  /// The core services in one place. Start starts them in the order they depend on each other,
  /// Stop stops them the other way round.
  /// </summary>
  public class ApplicationManager : IApplicationManager
  {
    private readonly IService[] services;

    public ApplicationManager(
      IConfigurationManager configurationManager,
      ISpaceManager spaceManager,
      IContentFilter contentFilter,
      IDocumentStatisticsManager documentStatisticsManager,
      IActiveDocumentManager activeDocumentManager,
      IActiveSnapshotInfoProvider activeSnapshotInfoProvider,
      ISnapshotRecorder snapshotRecorder,
      ISnapshotRestorer snapshotRestorer)
    {
      this.ConfigurationManager = configurationManager;
      this.SpaceManager = spaceManager;
      this.ContentFilter = contentFilter;
      this.DocumentStatisticsManager = documentStatisticsManager;
      this.ActiveDocumentManager = activeDocumentManager;
      this.ActiveSnapshotInfoProvider = activeSnapshotInfoProvider;
      this.SnapshotRecorder = snapshotRecorder;
      this.SnapshotRestorer = snapshotRestorer;
      this.services = new IService[] { spaceManager, contentFilter, documentStatisticsManager, activeDocumentManager, activeSnapshotInfoProvider, snapshotRecorder };
    }

    public IConfigurationManager ConfigurationManager { get; }

    public IActiveDocumentManager ActiveDocumentManager { get; }

    public ISnapshotRestorer SnapshotRestorer { get; }

    public ISpaceManager SpaceManager { get; }

    public IActiveSnapshotInfoProvider ActiveSnapshotInfoProvider { get; }

    public ISnapshotRecorder SnapshotRecorder { get; }

    public IContentFilter ContentFilter { get; }

    public IDocumentStatisticsManager DocumentStatisticsManager { get; }

    public void Start()
    {
      foreach (var service in this.services)
      {
        service.Start();
      }
    }

    public void Stop()
    {
      for (var i = this.services.Length - 1; i >= 0; i--)
      {
        this.services[i].Stop();
      }
    }

    public void SaveChanges()
    {
      this.SpaceManager.Save();
    }
  }
}
