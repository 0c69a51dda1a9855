/*
 * Fits the graph image inside the zoombox and centres it whenever the zoombox finishes loading or
 * the data context is replaced with a non-null view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Flashback.UI.Controls.DotGraphViewer
{
    /// <summary>
    /// Interaction logic for DotGraphViewerControl.xaml
    /// </summary>
    public partial class DotGraphViewerControl
    {

        public DotGraphViewerControl()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
            zoombox.Loaded += ZoomboxOnLoaded;
        }

        private void ZoomboxOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            RescaleImage();
        }

        public DotGraphViewModel ViewModel
        {
            get { return (DotGraphViewModel) DataContext; }
            set { DataContext = value; }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            if (ViewModel != null)
            {
                RescaleImage();
            }
        }

        /// <summary>
        /// Queued at Background priority so that it runs after layout has set the actual sizes. For
        /// example, a zoombox 800 wide holding an image 600 wide gets X = (800 - 600) / 2 = 100,
        /// and an image wider than the box gives a negative value that is clamped to 0.
        /// </summary>
        private void RescaleImage()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                zoombox.FitToBounds();
                zoombox.Position = new Point(Math.Max(0, (zoombox.ActualWidth - imageControl.ActualWidth)/2), Math.Max(0, (zoombox.ActualHeight - imageControl.ActualHeight)/2));
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
