using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flashback.UI.CommonViewModels;

namespace Flashback.UI.Controls.SnapshotList
{
    /// <summary>
    /// One list of snapshots (history, a topic or search results). The selection is kept in the
    /// view model; dragging the selection out gives the references.
    /// </summary>
    public partial class SnapshotListControl
    {
        /// <summary>
        /// Where the left button went down. Null when no drag is pending or one has just begun.
        /// </summary>
        private Point? dragStart;

        public SnapshotListControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Every handler casts the DataContext through this property, so it must be a
        /// SnapshotHistoryListViewModel.
        /// </summary>
        public SnapshotHistoryListViewModel ViewModel
        {
            get => (SnapshotHistoryListViewModel)this.DataContext;
            set => this.DataContext = value;
        }

        private void List_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (SnapshotViewModel removed in e.RemovedItems)
            {
                // SelectedSnapshots mirrors the list's selection and is kept in step here.
                this.ViewModel.SelectedSnapshots.Remove(removed);
            }

            // The SelectedSnapshot binding may have added the item already.
            foreach (SnapshotViewModel added in e.AddedItems)
            {
                if (!this.ViewModel.SelectedSnapshots.Contains(added))
                {
                    this.ViewModel.SelectedSnapshots.Add(added);
                }
            }
        }

        private void Item_OnMouseEnter(object sender, MouseEventArgs e)
        {
            this.ViewModel.HoveredSnapshot = (SnapshotViewModel)((FrameworkElement)sender).DataContext;
        }

        private void List_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A preview handler, so the start is recorded even when an item handles the press
            // itself.
            this.dragStart = e.GetPosition(this.list);
        }

        private void List_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // No drag without a pressed left button, a recorded start and at least one selected
            // snapshot.
            if (e.LeftButton != MouseButtonState.Pressed || this.dragStart == null || !this.ViewModel.SelectedSnapshots.Any())
            {
                return;
            }

            var moved = e.GetPosition(this.list) - this.dragStart.Value;
            // A drag begins only beyond the system's minimum drag distance on either axis, so a
            // plain click still only selects.
            if (System.Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || System.Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Cleared first, so further moves under this press do not begin a second drag.
                this.dragStart = null;
                // Copied into a WPF data object, which hands the snapshot view models back to a drop
                // in this process as they were put in.
                var references = this.ViewModel.GetDraggableData(ReferenceDisplayStyle.Default, true, false);
                var data = new DataObject();
                foreach (var format in references.GetFormats(false))
                {
                    data.SetData(format, references.GetData(format, false));
                }

                // Blocks until the drop ends; only copying is offered.
                DragDrop.DoDragDrop(this.list, data, DragDropEffects.Copy);
            }
        }

        private static SnapshotViewModel ItemOf(object sender) => (SnapshotViewModel)((FrameworkElement)sender).DataContext;

        private void ToggleRelationsGraph_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ToggleRelationsGraph();

        private void RestoreContext_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).RestoreContext();

        private void RestoreSaved_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).RestoreSaved();

        private void ShowInfoWindow_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).ShowInfoWindow();

        private void InsertLink_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).InsertLinkAndHide();

        private void InsertImage_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).InsertImageAndHide();

        private void InsertSelection_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).InsertSelectionAndHide();

        private void InsertAll_OnClick(object sender, RoutedEventArgs e) => ItemOf(sender).InsertAllAndHide();

        private void ShowPrevious_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ShowPrevious();

        private void ShowNext_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ShowNext();

        /// <summary>
        /// async void: an exception from the deletion is raised on the UI thread's dispatcher, not
        /// to the caller of the handler.
        /// </summary>
        private async void Delete_OnClick(object sender, RoutedEventArgs e) => await this.ViewModel.DeleteSelectedSnapshots();
    }
}
