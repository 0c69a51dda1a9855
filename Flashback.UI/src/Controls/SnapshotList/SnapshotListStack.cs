/*
 * Keeps a navigation stack of snapshot list controls over one space. The constructor pushes a
 * History list, CreateNewList pushes further lists and makes each new list the current one, and
 * GoBack pops back to the previous list.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Flashback.Entities.DataContext;
using Flashback.UI.CommonViewModels;

namespace Flashback.UI.Controls.SnapshotList
{
    public class SnapshotListStack : PropertyChangedBase
    {
        private readonly ISpaceViewModelFactory viewModelFactory;
        private SnapshotListControl currentList;
        private readonly List<SnapshotListControl> snapshotLists = new List<SnapshotListControl>();

        public SnapshotListStack(SpaceViewModel space, ISpaceViewModelFactory viewModelFactory)
        {
            this.viewModelFactory = viewModelFactory;
            this.Space = space;

            CreateNewList(SnapshotListMode.History);
        }

        public SnapshotListControl CurrentList
        {
            get { return currentList; }
            set
            {
                if (Equals(value, currentList)) return;
                currentList = value;
                NotifyOfPropertyChange(() => CurrentList);
                // The current list changes with every push and pop, and so may CanGoBack.
                NotifyOfPropertyChange(() => CanGoBack);
            }
        }

        public SpaceViewModel Space { get; }

        /// <summary>
        /// The bottom list created by the constructor is never popped, so with one list left GoBack
        /// does nothing. For example, after one CreateNewList the count is 2, and GoBack drops it
        /// to 1 and turns CanGoBack false.
        /// </summary>
        public bool CanGoBack => snapshotLists.Count > 1;

        public void CreateNewList(SnapshotListMode mode)
        {
            // Each push gets a fresh control and a new view model from the factory in the
            // requested mode.
            var list = new SnapshotListControl();

            list.ViewModel = viewModelFactory.CreateHistoryListViewModel(mode);
            snapshotLists.Add(list);
            CurrentList = list;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                return;
            snapshotLists.RemoveAt(snapshotLists.Count-1);
            CurrentList = snapshotLists.Last(); 
        }
    }
}
