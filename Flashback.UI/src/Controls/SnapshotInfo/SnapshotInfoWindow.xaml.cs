using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DrawToolsLib;
using Flashback.UI.CommonViewModels;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Controls.SnapshotInfo
{
    /// <summary>
    /// A snapshot's own window (UiManager.ShowSnapshotInfoWindow, from SnapshotViewModel.ShowInfoWindow):
    /// its notes and selected text to edit, its details and screenshot (DocumentSnapshotInfoControl),
    /// and the screenshot's markup drawn on DrawToolsLib's canvas. Edits go to the SnapshotViewModel,
    /// which saves them itself a few seconds later (its autosave); the markup is handed over with
    /// SaveScreenshotOverlay when the window closes or shows another snapshot.
    /// </summary>
    public partial class SnapshotInfoWindow
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private DrawingCanvas markupCanvas;

        public SnapshotInfoWindow()
        {
            InitializeComponent();
        }

        public SnapshotViewModel ViewModel
        {
            get => DataContext as SnapshotViewModel;
            set
            {
                // A different snapshot keeps the marks made so far on the one shown before.
                SaveMarkup();
                DetachMarkupCanvas();
                DataContext = value;
            }
        }

        private void Tabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tab's own children raise SelectionChanged too (e.g. a text box); only the tabs count.
            if (!ReferenceEquals(e.OriginalSource, tabs))
            {
                return;
            }

            if (ReferenceEquals(tabs.SelectedItem, markupTab))
            {
                AttachMarkupCanvas();
            }
        }

        /// <summary>
        /// Lays the snapshot's markup canvas over the screenshot the first time the markup tab is
        /// shown. The view model keeps the canvas (built from its ScreenshotMarkup), so a second
        /// window on the same snapshot takes the canvas over.
        /// </summary>
        private void AttachMarkupCanvas()
        {
            var viewModel = ViewModel;
            if (markupCanvas != null || viewModel == null || !viewModel.HasScreenshotImage || viewModel.ScreenshotImage == null)
            {
                return;
            }

            try
            {
                var canvas = viewModel.GetOverlayDrawingCanvas();
                (canvas.Parent as Panel)?.Children.Remove(canvas);
                canvas.HorizontalAlignment = HorizontalAlignment.Left;
                canvas.VerticalAlignment = VerticalAlignment.Top;
                markupSurface.Children.Add(canvas);
                markupCanvas = canvas;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot show the screenshot markup");
            }
        }

        private void DetachMarkupCanvas()
        {
            if (markupCanvas == null)
            {
                return;
            }

            markupSurface.Children.Remove(markupCanvas);
            markupCanvas = null;
        }

        /// <summary>Hands the canvas's marks to the view model (only when they changed), which then saves them.</summary>
        private void SaveMarkup()
        {
            if (markupCanvas == null || ViewModel == null)
            {
                return;
            }

            try
            {
                ViewModel.SaveScreenshotOverlay();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot keep the screenshot markup");
            }
        }

        private void RestoreContext_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.RestoreContext();
        }

        private void RestoreSaved_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.RestoreSaved();
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            SaveMarkup();
            DetachMarkupCanvas();
        }
    }
}
