using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Flashback.UI.Controls.ZoomAndPan
{
    /// <summary>
    /// Shows its one child scaled by <see cref="Zoom"/>. Placed in a ScrollViewer (as in
    /// DocumentSnapshotInfoControl) it first fits the child into the visible area (never above
    /// <see cref="MaxZoom"/>); Ctrl+wheel zooms around the mouse, a double click switches between
    /// fitting and <see cref="MaxZoom"/> at the clicked point, and a left-button drag the child does
    /// not handle itself pans. Points are in the child's own (unscaled) coordinates.
    /// </summary>
    public class ZoomControl : ContentControl
    {
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(ZoomControl),
            new FrameworkPropertyMetadata(1.0, OnZoomChanged, CoerceZoom));

        public static readonly DependencyProperty MaxZoomProperty = DependencyProperty.Register(
            nameof(MaxZoom), typeof(double), typeof(ZoomControl), new PropertyMetadata(1.0));

        private const double WheelZoomFactor = 1.2;

        private const double MinZoom = 0.05;

        private readonly ScaleTransform scale = new ScaleTransform(1, 1);

        private ScrollViewer scrollViewer;

        /// <summary>Set once the user or the code chose a zoom; the automatic fitting then stops.</summary>
        private bool zoomChosen;

        private bool panning;

        private Point panStart;

        private Point panStartOffset;

        public ZoomControl()
        {
            LayoutTransform = scale;
            Focusable = false;
            Loaded += (s, e) => AttachToScrollViewer();
            Unloaded += (s, e) => DetachFromScrollViewer();
        }

        /// <summary>The scale of the child: 1 shows it at its own size.</summary>
        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        /// <summary>The largest zoom (default 1: a screenshot at its own size).</summary>
        public double MaxZoom
        {
            get => (double)GetValue(MaxZoomProperty);
            set => SetValue(MaxZoomProperty, value);
        }

        /// <summary>
        /// Zooms to <see cref="MaxZoom"/> and scrolls so that <paramref name="point"/> (in the
        /// child's coordinates) is in the middle of the visible area.
        /// </summary>
        public void MaxZoomToPoint(Point point)
        {
            zoomChosen = true;
            Zoom = MaxZoom;
            AfterLayout(() =>
                {
                    var viewer = FindScrollViewer();
                    if (viewer == null)
                    {
                        return;
                    }

                    var inViewer = TranslatePoint(point, viewer);
                    viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + inViewer.X - viewer.ViewportWidth / 2);
                    viewer.ScrollToVerticalOffset(viewer.VerticalOffset + inViewer.Y - viewer.ViewportHeight / 2);
                });
        }

        /// <summary>
        /// Scales the child so that it fits into the visible area of the ScrollViewer, at most to
        /// <see cref="MaxZoom"/>. Without a ScrollViewer or a sized child nothing changes.
        /// </summary>
        private void FitToView()
        {
            var viewer = FindScrollViewer();
            var child = Content as FrameworkElement;
            if (viewer == null || child == null || child.ActualWidth <= 0 || child.ActualHeight <= 0
                || viewer.ViewportWidth <= 0 || viewer.ViewportHeight <= 0)
            {
                return;
            }

            var fit = Math.Min(viewer.ViewportWidth / child.ActualWidth, viewer.ViewportHeight / child.ActualHeight);
            Zoom = Math.Min(fit, MaxZoom);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (oldContent is FrameworkElement oldChild)
            {
                oldChild.SizeChanged -= OnSizeChanged;
            }

            if (newContent is FrameworkElement newChild)
            {
                newChild.SizeChanged += OnSizeChanged;
            }
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                // A plain wheel scrolls, as the ScrollViewer does.
                return;
            }

            var factor = e.Delta > 0 ? WheelZoomFactor : 1 / WheelZoomFactor;
            ZoomKeepingPointUnderMouse(Zoom * factor, e);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                var point = e.GetPosition(this);
                if (Zoom < MaxZoom)
                {
                    MaxZoomToPoint(point);
                }
                else
                {
                    zoomChosen = false;
                    FitToView();
                }

                e.Handled = true;
                return;
            }

            var viewer = FindScrollViewer();
            if (viewer == null || !CaptureMouse())
            {
                return;
            }

            panning = true;
            panStart = e.GetPosition(viewer);
            panStartOffset = new Point(viewer.HorizontalOffset, viewer.VerticalOffset);
            Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var viewer = FindScrollViewer();
            if (!panning || viewer == null)
            {
                return;
            }

            var position = e.GetPosition(viewer);
            viewer.ScrollToHorizontalOffset(panStartOffset.X - (position.X - panStart.X));
            viewer.ScrollToVerticalOffset(panStartOffset.Y - (position.Y - panStart.Y));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            EndPan();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            EndPan();
        }

        private static object CoerceZoom(DependencyObject d, object value)
        {
            var control = (ZoomControl)d;
            var zoom = (double)value;
            if (double.IsNaN(zoom) || double.IsInfinity(zoom))
            {
                return 1.0;
            }

            return Math.Max(MinZoom, Math.Min(control.MaxZoom, zoom));
        }

        private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ZoomControl)d;
            control.scale.ScaleX = (double)e.NewValue;
            control.scale.ScaleY = (double)e.NewValue;
        }

        private void ZoomKeepingPointUnderMouse(double zoom, MouseEventArgs e)
        {
            zoomChosen = true;
            var viewer = FindScrollViewer();
            var point = e.GetPosition(this);
            var mouseInViewer = viewer == null ? default(Point) : e.GetPosition(viewer);
            Zoom = zoom;
            if (viewer == null)
            {
                return;
            }

            AfterLayout(() =>
                {
                    var now = TranslatePoint(point, viewer);
                    viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + now.X - mouseInViewer.X);
                    viewer.ScrollToVerticalOffset(viewer.VerticalOffset + now.Y - mouseInViewer.Y);
                });
        }

        private void EndPan()
        {
            if (!panning)
            {
                return;
            }

            panning = false;
            Cursor = null;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        /// <summary>Runs once layout has taken the new zoom into account.</summary>
        private void AfterLayout(Action action)
        {
            Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
        }

        private void AttachToScrollViewer()
        {
            DetachFromScrollViewer();
            scrollViewer = FindScrollViewer();
            if (scrollViewer != null)
            {
                scrollViewer.SizeChanged += OnSizeChanged;
            }

            FitIfNoZoomChosen();
        }

        private void DetachFromScrollViewer()
        {
            if (scrollViewer != null)
            {
                scrollViewer.SizeChanged -= OnSizeChanged;
                scrollViewer = null;
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitIfNoZoomChosen();
        }

        private void FitIfNoZoomChosen()
        {
            if (!zoomChosen)
            {
                AfterLayout(() =>
                    {
                        if (!zoomChosen)
                        {
                            FitToView();
                        }
                    });
            }
        }

        /// <summary>The nearest ScrollViewer above this control, or null.</summary>
        private ScrollViewer FindScrollViewer()
        {
            if (scrollViewer != null)
            {
                return scrollViewer;
            }

            DependencyObject current = this;
            while (current != null)
            {
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
                if (current is ScrollViewer viewer)
                {
                    return viewer;
                }
            }

            return null;
        }
    }
}
