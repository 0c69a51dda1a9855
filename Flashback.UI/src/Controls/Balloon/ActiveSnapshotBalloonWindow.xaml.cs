using System.Windows.Input;

namespace Flashback.UI.Controls.Balloon
{
    public partial class ActiveSnapshotBalloonWindow
    {
        public ActiveSnapshotBalloonWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The DataContext must be an ActiveSnapshotBalloonViewModel, or the cast throws.
        /// </summary>
        private void Balloon_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((ActiveSnapshotBalloonViewModel)this.DataContext).Open();
        }
    }
}
