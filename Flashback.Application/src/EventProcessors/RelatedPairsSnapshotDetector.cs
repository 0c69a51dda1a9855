/*
 * A link provider exposed as a snapshot relation provider; it keeps the active document manager it
 * is given, and its base class builds its observable once.
 */
using System.Reactive.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
    public partial class RelatedPairsSnapshotDetector : SingletonObservableProvider<Link>, ISnapshotRelationProvider
    {
        private readonly IActiveDocumentManager activeDocumentManager;

        public RelatedPairsSnapshotDetector(IActiveDocumentManager activeDocumentManager)
        {
            this.activeDocumentManager = activeDocumentManager;
        }
    }
}
