using System;
using Flashback.Application;
using Flashback.Entities.DataContext;

namespace Flashback.UI.CommonViewModels
{
    public interface IViewModelFactory
    {
        ISpaceViewModelFactory GetSpaceViewModelFactory(ISpace space);

        ISpaceViewModelFactory GetSpaceViewModelFactory(Guid spaceId);

        ISpaceViewModelFactory GetCaptureTargetSpaceViewModelFactory();
    }

    /// <summary>
    /// Hands out the view models of one space.
    /// </summary>
    public interface ISpaceViewModelFactory : IDisposable
    {
        SpaceViewModel GetSpaceViewModel();

        SnapshotViewModel GetViewModel(Snapshot snapshot);

        TopicViewModel GetViewModel(Guid topicId);

        SnapshotHistoryListViewModel CreateHistoryListViewModel(SnapshotListMode mode);
    }

    public enum SnapshotListMode
    {
        /// <summary>The space's snapshots, newest first.</summary>
        History,

        /// <summary>The snapshots of one topic.</summary>
        Topic,

        /// <summary>The snapshots a search found.</summary>
        Search
    }

    /// <summary>
    /// How an inserted reference to a snapshot is written. Default lets each snapshot decide:
    /// its title and selection, and its screenshot when it has one.
    /// </summary>
    [Flags]
    public enum ReferenceDisplayStyle
    {
        Default = 0,
        Title = 1,
        Selection = 2,
        Screenshot = 4,
        All = Title | Selection | Screenshot
    }
}
