namespace Flashback.Application
{
  using Autofac;

  using Flashback.Application.ContentFilter;
  using Flashback.Application.EventProcessors;
  using Flashback.Application.Restorers;
  using Flashback.Application.SnapshotTransforms;
  using Flashback.Application.Statistics;
  using Flashback.Common;
  using Flashback.Contexts.Applications;
  using Flashback.Contexts.Plugins;
  using Flashback.ThriftServer;

  /// <summary>
  /// The program's core services, one instance each. The host registers the
  /// IConfigurationManager, then starts IApplicationManager, IClipboardMonitor, IThriftService and
  /// IStatisticsReportingService.
  /// </summary>
  public class ApplicationModule : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.RegisterType<SpaceManager>().As<ISpaceManager>().SingleInstance();
      builder.RegisterType<SpaceDependentFileDataStoreProvider>().As<IFileDataStoreProvider>().SingleInstance();
      builder.RegisterType<DbContentFilter>().SingleInstance();
      builder.RegisterType<SettingsBasedContentFilter>().SingleInstance();
      builder.Register(c => new CompositeContentFilter(c.Resolve<DbContentFilter>(), c.Resolve<SettingsBasedContentFilter>())).As<IContentFilter>().SingleInstance();
      builder.RegisterType<DocumentStatisticsManager>().As<IDocumentStatisticsManager>().SingleInstance();
      builder.RegisterType<PluginManager>().As<IPluginManager>().SingleInstance();
      builder.RegisterType<ActiveApplicationManager>().As<IActiveApplicationManager>().SingleInstance();
      builder.RegisterType<ActiveDocumentManager>().As<IActiveDocumentManager>().SingleInstance();
      builder.RegisterType<ActiveSnapshotInfoProvider>().As<IActiveSnapshotInfoProvider>().SingleInstance();
      builder.RegisterType<ElementBeforeSearchDetector>().As<ISnapshotRelationProvider>().SingleInstance();
      builder.RegisterType<RelatedPairsSnapshotDetector>().As<ISnapshotRelationProvider>().SingleInstance();
      builder.RegisterType<HistoryAnalyzer>().As<IHistoryAnalyzer>().SingleInstance();

      // Applied in this order to every captured snapshot.
      builder.RegisterType<SearchEngineUrlTransform>().As<ISnapshotTransform>();
      builder.RegisterType<LocalFileSnapshotTransform>().As<ISnapshotTransform>();
      builder.RegisterType<SelfLinkRemovalTransform>().As<ISnapshotTransform>();
      builder.RegisterType<DuplicateLinksRemovalTransform>().As<ISnapshotTransform>();

      builder.RegisterType<MultiTargetSnapshotRestorer>().As<ISnapshotRestorer>().SingleInstance();
      builder.RegisterType<SavedSnapshotRestorer>().As<ISavedSnapshotRestorer>().SingleInstance();
      builder.RegisterType<SnapshotRecorder>().As<ISnapshotRecorder>().SingleInstance();
      builder.RegisterType<ClipboardMonitor>().As<IClipboardMonitor>().SingleInstance();
      builder.RegisterType<RpcCommandHandler>().As<IRpcCommandHandler>().SingleInstance();
      builder.RegisterType<ThriftService>().As<IThriftService>().SingleInstance();
      builder.RegisterType<ApplicationManager>().As<IApplicationManager>().SingleInstance();
      builder.RegisterType<StatisticsReportingService>().As<IStatisticsReportingService>().SingleInstance();
      builder.RegisterType<FeedbackSender>().As<IFeedbackSender>().SingleInstance();
    }
  }
}
