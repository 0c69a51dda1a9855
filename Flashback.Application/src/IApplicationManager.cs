/*
 * Root service that hands out the other application services: configuration, active document
 * tracking, snapshot restoring and recording, spaces, active snapshot info, content filtering and
 * document statistics. SaveChanges is its only operation of its own.
 */
using System.Reactive.Linq;
using Autofac;
using Autofac.Core.Lifetime;
using Flashback.Application;
using Flashback.Application.ContentFilter;
using Flashback.Application.EventProcessors;
using Flashback.Application.Spaces;
using Flashback.Application.Statistics;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.Contexts.Config;
using Flashback.Contexts.Images;
using Flashback.Contexts.LinkDetectors;
using Flashback.Contexts.Screenshots;
using Flashback.Contexts.TextContent;
using Flashback.Entities.DataContext;
using Flashback.Entities.Old;

namespace Flashback.Application
{
	public interface IApplicationManager : IService
	{
		IConfigurationManager ConfigurationManager { get; }
		IActiveDocumentManager ActiveDocumentManager { get; }
		ISnapshotRestorer SnapshotRestorer { get; }
		ISpaceManager SpaceManager { get; }
		IActiveSnapshotInfoProvider ActiveSnapshotInfoProvider { get; }
		ISnapshotRecorder SnapshotRecorder { get; }
		/// <summary>
		/// Any IContentFilter fits here, whether the database, settings-based or no-op filter.
		/// </summary>
		IContentFilter ContentFilter { get; }
		IDocumentStatisticsManager DocumentStatisticsManager { get; }
		void SaveChanges();
	}
}
