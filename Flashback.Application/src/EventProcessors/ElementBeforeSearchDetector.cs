/*
 * Turns the stream of snapshots the user is watching into links. When the snapshot watched just
 * before the current one is of Temp type, it emits a link from that snapshot's primary URI to the
 * current one's. As an ISnapshotRelationProvider, its single observable can be merged by
 * HistoryAnalyzer.
 */
using System;
using System.Reactive.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
    public class ElementBeforeSearchDetector : SingletonObservableProvider<Link>, ISnapshotRelationProvider
    {
        private readonly IActiveDocumentManager activeDocumentManager;

        public ElementBeforeSearchDetector(IActiveDocumentManager activeDocumentManager)
        {
            this.activeDocumentManager = activeDocumentManager;
        }

        protected override IObservable<Link> CreateObservable()
        {
            // Captured by the closure, so every subscription to the one observable shares this
            // value, and it carries state from one event to the next.
            Snapshot previousSnapshot = null;
            return activeDocumentManager.DocumentIsWatchedByUserObservable
                .Where(s => s != null)
                .SelectMany(snapshot =>
                {
                    Link link = null;
                    if (previousSnapshot != null)
                    {
                        if (previousSnapshot.Type == SnapshotType.Temp)
                        {
                            link = new Link(previousSnapshot.PrimaryUri.ToString(), snapshot.PrimaryUri.ToString(),
                                            true);
                        }
                    }

                    // Set after the check so the comparison uses the prior snapshot; nulls are
                    // filtered out earlier, so they never reset it.
                    previousSnapshot = snapshot;

                    // Zero or one element lets SelectMany filter and map in one step.
                    return link != null ? new[] {link} : new Link[0];
                });
        }
    }
}
