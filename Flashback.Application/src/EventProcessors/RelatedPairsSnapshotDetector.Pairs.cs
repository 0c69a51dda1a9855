using System;
using System.Reactive.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
    /// <summary>
    /// Two documents the user goes back and forth between (A, B, A) are related: an implicit
    /// link joins them, from the one watched first (A) to the other (B).
    /// </summary>
    public partial class RelatedPairsSnapshotDetector
    {
        protected override IObservable<Link> CreateObservable()
        {
            Uri beforePrevious = null;
            Uri previous = null;
            return activeDocumentManager.DocumentIsWatchedByUserObservable
                .Where(s => s?.PrimaryUri != null && s.PrimaryUri != previous)
                .SelectMany(snapshot =>
                {
                    var current = snapshot.PrimaryUri;
                    var link = current == beforePrevious ? new Link(current.ToString(), previous.ToString(), true) : null;
                    beforePrevious = previous;
                    previous = current;
                    return link != null ? new[] { link } : new Link[0];
                });
        }
    }
}
