using System;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Controls.DockPanel;
using Point = System.Windows.Point;

namespace Flashback.UI
{
    /// <summary>
    /// The program's windows and tray icon, as the view models reach them.
    /// </summary>
    public interface IUiManager
    {
        DockPanelViewModel DockPanel { get; }

        void ShowTrayInfoBalloon(string text, Action onClickAction = null);

        void ShowTrayWarningBalloon(string text, Action onClickAction = null);

        void ShowSnapshotInfoWindow(SnapshotViewModel snapshotViewModel);

        void ShowSettingsDialog();

        void ShowFeedbackSubmissionWindow(string problemDescription = "");

        void SetTrayIconOverlayText(string text);

        /// <summary>Screen pixels to WPF device-independent units.</summary>
        Point TranslateToWpfCoords(Point p);
    }
}
