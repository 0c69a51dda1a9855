/*
 * Hands out view models tied to the one space given to the constructor. Each method passes that
 * stored space to the matching factory delegate, and the history-list delegate also gets this
 * factory so the list it builds can create further view models through it. The space view model is
 * made once and cached, so callers share one instance. Dispose does nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Flashback.Application;
using Flashback.Entities.DataContext;

namespace Flashback.UI.CommonViewModels
{
    public class SpaceViewModelFactory : ISpaceViewModelFactory, IDisposable
    {
        public SpaceViewModelFactory(
            ISpace space,
            ISpaceManager spaceManager,
            Func<Guid, ISpace, TopicViewModel> topicViewModelFactory,
            Func
                <ISpace, ISpaceViewModelFactory, SnapshotListMode, SnapshotHistoryListViewModel>
                snapshotHistoryViewModelFactory,
            Func<Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory)
        {
            this.space = space;
            this.spaceManager = spaceManager;
            this.topicViewModelFactory = topicViewModelFactory;
            this.snapshotHistoryViewModelFactory = snapshotHistoryViewModelFactory;
            this.snapshotViewModelFactory = snapshotViewModelFactory;
        }

        public TopicViewModel GetViewModel(Guid topicId)
        {
            return topicViewModelFactory(topicId, space);
        }

        public SpaceViewModel GetSpaceViewModel()
        {
            // GetValue runs the lambda only when the space has no entry yet. Since the key is
            // always the stored space, the table holds at most one SpaceViewModel and later calls
            // return that same instance.
            return spaceViewModels.GetValue(space, s => new SpaceViewModel(s, this, spaceManager));
        }

        public SnapshotHistoryListViewModel CreateHistoryListViewModel(SnapshotListMode mode)
        {
            return snapshotHistoryViewModelFactory(space, this, mode);
        }

        public SnapshotViewModel GetViewModel(Snapshot snapshot)
        {
            return snapshotViewModelFactory(snapshot, space);
        }

        public void Dispose()
        {
        }

        private readonly
            Func<ISpace, ISpaceViewModelFactory, SnapshotListMode, SnapshotHistoryListViewModel>
            snapshotHistoryViewModelFactory;

        private readonly
            Func<Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory;

        private readonly ISpace space;
        private readonly ISpaceManager spaceManager;
        private readonly Func<Guid, ISpace, TopicViewModel> topicViewModelFactory;
        /// <summary>
        /// The table keeps each SpaceViewModel alive only while its space key is reachable, and
        /// holding an entry does not keep the key alive.
        /// </summary>
        private readonly ConditionalWeakTable<ISpace, SpaceViewModel> spaceViewModels =
            new ConditionalWeakTable<ISpace, SpaceViewModel>();
    }
}
