/*
 * Merges the link streams of all injected relation providers into one observable, so subscribers
 * receive implicit relations from every detector interleaved as they arrive.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
    public class HistoryAnalyzer : IHistoryAnalyzer
    {
        public HistoryAnalyzer(ISnapshotRelationProvider[] snapshotRelationProviders)
        {
            SnapshotImplicitRelationDetected = Observable.Merge(snapshotRelationProviders.Select(p => p.GetObservable()));
        }

        public IObservable<Link> SnapshotImplicitRelationDetected { get; private set; }
    }
}
