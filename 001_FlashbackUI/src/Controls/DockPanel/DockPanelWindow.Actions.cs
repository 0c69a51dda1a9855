namespace Flashback.UI.Controls.DockPanel
{
    using System.Windows;
    using Flashback.UI.CommonViewModels;

    /// <summary>
    /// The panel's buttons and its drop target: snapshots dragged from another space's list are
    /// moved to the space shown.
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

        private void SnapshotList_OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(ClipboardDataFormats.SnapshotList) is SnapshotViewModel[] snapshots)
            {
                foreach (var snapshot in snapshots)
                {
                    this.ViewModel.ActiveSpace.MoveSnapshotToThisSpace(snapshot);
                }
            }
        }
    }
}
