using System;
using System.Linq;
using Flashback.Application;
using Flashback.Entities.DataContext;

namespace Flashback.UI.CommonViewModels
{
    /// <summary>
    /// What the dock panel shows of the document in front: its earlier snapshots in the spaces
    /// and whether its search query has results.
    /// </summary>
    public class ActiveSnapshotInfoViewModel
    {
        private readonly ActiveSnapshotInfo info;

        private readonly IViewModelFactory viewModelFactory;

        private int nextMention;

        public ActiveSnapshotInfoViewModel(ActiveSnapshotInfo info, IViewModelFactory viewModelFactory)
        {
            this.info = info;
            this.viewModelFactory = viewModelFactory;
        }

        public Snapshot Snapshot => this.info?.ActiveSnapshot;

        public bool HasSearchResults => this.info != null && this.info.HasSearchResults;

        public string SearchString => this.info?.SearchString;

        /// <summary>The document was kept before, or its search finds something.</summary>
        public bool HasRelevantInfo => this.info != null && (this.info.SpacePresence.Length > 0 || this.info.HasSearchResults);

        public bool IsPresentInSpace(Guid spaceId)
        {
            return this.info != null && this.info.SpacePresence.Any(m => m.SpaceId == spaceId);
        }

        /// <summary>The document's snapshots in that space one after another, round and round.</summary>
        public SnapshotViewModel GetNextViewModelInSpace(Guid spaceId)
        {
            var mentions = this.info.SpacePresence.Where(m => m.SpaceId == spaceId).ToArray();
            if (mentions.Length == 0)
            {
                return null;
            }

            var mention = mentions[this.nextMention++ % mentions.Length];
            return this.viewModelFactory.GetSpaceViewModelFactory(spaceId).GetViewModel(mention.Snapshot);
        }

        /// <summary>The newest earlier snapshot of the document that has notes, or null.</summary>
        public Snapshot GetLatestSnapshotWithNotes()
        {
            return this.info?.SpacePresence.Select(m => m.Snapshot).Where(s => !string.IsNullOrEmpty(s.Notes)).OrderByDescending(s => s.LastChangeInfo.Revision).FirstOrDefault();
        }
    }
}
