using System.Linq;
using AlphaChiTech.Virtualization;
using Flashback.Application;
using Flashback.Application.Search;

namespace Flashback.UI.CommonViewModels
{
    /// <summary>
    /// Pages the space's manually kept snapshots, newest first, out of its database.
    /// </summary>
    public class SpaceSnapshotProvider : IPagedSourceProvider<SnapshotViewModel>
    {
        private readonly ISpace space;

        private readonly ISpaceViewModelFactory spaceViewModelFactory;

        public SpaceSnapshotProvider(ISpace space, ISpaceViewModelFactory spaceViewModelFactory)
        {
            this.space = space;
            this.spaceViewModelFactory = spaceViewModelFactory;
        }

        public int Count
        {
            get
            {
                using (var context = this.space.GetReadOnlyDataContext())
                {
                    // Must use the same filter as GetItemsAt and IndexOf, or the count and the
                    // pages disagree.
                    return context.Snapshots.Count(s => !s.IsAutoRecorded);
                }
            }
        }

        public PagedSourceItemsPacket<SnapshotViewModel> GetItemsAt(int pageoffset, int count, bool usePlaceholder)
        {
            using (var context = this.space.GetReadOnlyDataContext())
            {
                // pageoffset counts items, not pages. Sorting by revision descending puts the
                // newest change first.
                var snapshots = context.SnapshotWithLocators.Where(s => !s.IsAutoRecorded).OrderByDescending(s => s.LastChangeInfo.Revision).Skip(pageoffset).Take(count).ToArray();
                return new PagedSourceItemsPacket<SnapshotViewModel> { Items = snapshots.Select(this.spaceViewModelFactory.GetViewModel).ToArray() };
            }
        }

        public int IndexOf(SnapshotViewModel item)
        {
            using (var context = this.space.GetReadOnlyDataContext())
            {
                var revision = item.Model.LastChangeInfo.Revision;
                // The index is the number of kept snapshots with a higher revision, matching the
                // descending order. With revisions 9, 7 and 4, the one at 4 has index 2. An
                // auto-recorded snapshot or one outside this space gives -1.
                return context.Snapshots.Any(s => s.Id == item.SnapshotId && !s.IsAutoRecorded)
                    ? context.Snapshots.Count(s => !s.IsAutoRecorded && s.LastChangeInfo.Revision > revision)
                    : -1;
            }
        }
    }

    /// <summary>
    /// Pages the snapshots a search found, in the searcher's order, with their highlighted
    /// excerpts.
    /// </summary>
    public class SearchResultsProvider : IPagedSourceProvider<SnapshotViewModel>
    {
        private readonly ISearchResults searchResults;

        private readonly ISpaceViewModelFactory spaceViewModelFactory;

        public SearchResultsProvider(ISearchResults searchResults, ISpaceViewModelFactory spaceViewModelFactory)
        {
            this.searchResults = searchResults;
            this.spaceViewModelFactory = spaceViewModelFactory;
        }

        public int Count => this.searchResults.Count;

        public PagedSourceItemsPacket<SnapshotViewModel> GetItemsAt(int pageoffset, int count, bool usePlaceholder)
        {
            // Blocks until the searcher returns the page.
            var results = this.searchResults.GetResults(pageoffset, count).Result;
            return new PagedSourceItemsPacket<SnapshotViewModel>
                {
                    Items = results.Select(r =>
                        {
                            var viewModel = this.spaceViewModelFactory.GetViewModel(r.Snapshot);
                            viewModel.ContentSearchHighlight = r.HighlightedText;
                            return viewModel;
                        }).ToArray()
                };
        }

        public int IndexOf(SnapshotViewModel item)
        {
            // Positions in search results are not looked up; -1 stands for not found.
            return -1;
        }
    }
}
