/*
 * Publishes a link each time an implicit relation between snapshots is detected.
 */
using System;
using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
	public interface IHistoryAnalyzer
	{
		IObservable<Link> SnapshotImplicitRelationDetected { get; }
	}
}
