namespace Flashback.UI.Controls.DockPanel
{
    using System.Windows;
    using System.Windows.Controls;
    using Flashback.UI.CommonViewModels;

    /// <summary>
    /// The panel's buttons and its space selector, whose spaces are drop targets: snapshots dragged
    /// from a space's list are moved to the space they are dropped on.
    /// </summary>
    public partial class DockPanelWindow
    {
        private void MakeSnapshot_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.MakeSnapshot();

        private void GoToHistoryTop_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.GoToHistoryTop();

        private void ClearSearchText_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ClearSearchText();

        private void Minimize_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.Minimize();

        private void Hide_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.Hide();

        private void ToggleExtendedMode_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ToggleExtendedMode();

        private void ShowSettings_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.ShowSettings();

        private void CloseActiveSpace_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.CloseActiveSpace();

        private void OpenSpace_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.OpenSpace();

        private void CreateNewSpace_OnClick(object sender, RoutedEventArgs e) => this.ViewModel.CreateNewSpace();

        /// <summary>The closed space selector opens while snapshots are dragged over it.</summary>
        private void Spaces_OnDragEnter(object sender, DragEventArgs e) => ((ComboBox)sender).IsDropDownOpen = true;

        /// <summary>
        /// The user's choice becomes the active space. The selection is null while a closed active
        /// space leaves the list, and the space closing handler then picks the next one.
        /// </summary>
        private void Spaces_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedItem is SpaceViewModel space)
            {
                this.ViewModel.ActiveSpace = space;
            }
        }

        private void Space_OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(ClipboardDataFormats.SnapshotList) is SnapshotViewModel[] snapshots)
            {
                foreach (var snapshot in snapshots)
                {
                    ((SpaceViewModel)((FrameworkElement)sender).DataContext).MoveSnapshotToThisSpace(snapshot);
                }
            }
        }
    }
}
