using System;
using System.Windows;
using Caliburn.Micro;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Flashback.UI.Controls.DockPanel;
using ManagedWinapi.Windows;

namespace Flashback.UI.Controls.Balloon
{
    /// <summary>
    /// A small note shown beside the window in front when the document there was kept before
    /// with notes; clicking it opens the dock panel at that snapshot.
    /// </summary>
    public class ActiveSnapshotBalloonViewModel : PropertyChangedBase
    {
        private readonly IUiManager uiManager;

        private readonly IConfigurationManager configurationManager;

        private ActiveSnapshotBalloonWindow window;

        private DockPanelViewModel dockPanel;

        private Snapshot snapshot;

        public ActiveSnapshotBalloonViewModel(IUiManager uiManager, IConfigurationManager configurationManager)
        {
            this.uiManager = uiManager;
            this.configurationManager = configurationManager;
        }

        public string Title => this.snapshot?.Title;

        public string Notes => this.snapshot?.Notes;

        public void AttachView(ActiveSnapshotBalloonWindow view)
        {
            this.window = view;
        }

        public void Initialize(DockPanelViewModel dockPanelViewModel)
        {
            this.dockPanel = dockPanelViewModel;
        }

        /// <summary>Shows the snapshot's notes at the top right of the window, or hides the balloon for null.</summary>
        public void SetActiveSnapshot(Snapshot activeSnapshot, SystemWindow foregroundWindow)
        {
            this.snapshot = activeSnapshot;
            this.NotifyOfPropertyChange(() => this.Title);
            this.NotifyOfPropertyChange(() => this.Notes);
            if (activeSnapshot == null || foregroundWindow == null)
            {
                this.Hide();
                return;
            }

            var bounds = foregroundWindow.Rectangle;
            var topRight = this.uiManager.TranslateToWpfCoords(new Point(bounds.Left + bounds.Width, bounds.Top));
            this.window.Left = topRight.X - this.window.Width - 16;
            this.window.Top = topRight.Y + 48;
            this.window.Show();
        }

        public void Hide()
        {
            this.window?.Hide();
        }

        /// <summary>The balloon was clicked.</summary>
        public void Open()
        {
            this.Hide();
            this.dockPanel.ShowDockPanel(false, "Balloon");
        }
    }
}
