// Replacement of the unserved Extended WPF Toolkit's Zoombox: only the members Flashback's DotGraphViewerControl uses.
// A content control that shows its content at its natural size, scaled and moved: the mouse wheel zooms about the
// pointer, dragging with the left button pans, FitToBounds() shrinks the content to fit and centres it.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit.Zoombox
{
    public class Zoombox : ContentControl
    {
        private const double MinScale = 0.05;
        private const double MaxScale = 20;
        private const double WheelStep = 1.2;

        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        private readonly TranslateTransform translate = new TranslateTransform();
        private readonly TransformGroup contentTransform = new TransformGroup();
        private Point dragStart;
        private Point dragStartPosition;
        private bool dragging;

        static Zoombox()
        {
            BackgroundProperty.OverrideMetadata(typeof(Zoombox), new FrameworkPropertyMetadata(Brushes.Transparent));
            ClipToBoundsProperty.OverrideMetadata(typeof(Zoombox), new FrameworkPropertyMetadata(true));
            FocusableProperty.OverrideMetadata(typeof(Zoombox), new FrameworkPropertyMetadata(false));
        }

        public Zoombox()
        {
            contentTransform.Children.Add(scale);
            contentTransform.Children.Add(translate);
            Template = CreateTemplate();
        }

        /// <summary>The top-left corner of the (scaled) content in the zoombox's coordinates.</summary>
        public Point Position
        {
            get { return new Point(translate.X, translate.Y); }
            set
            {
                translate.X = value.X;
                translate.Y = value.Y;
            }
        }

        /// <summary>
        /// Scales the content down so that it fits inside the zoombox (content that already fits keeps its natural
        /// size) and centres it. Does nothing before the zoombox and its content have been laid out.
        /// </summary>
        public void FitToBounds()
        {
            var child = ContentChild;
            if (child == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            var size = child.RenderSize;
            if (size.Width <= 0 || size.Height <= 0)
                return;
            var fit = Math.Min(1, Math.Min(ActualWidth / size.Width, ActualHeight / size.Height));
            scale.ScaleX = scale.ScaleY = Math.Max(MinScale, fit);
            Position = new Point((ActualWidth - size.Width * scale.ScaleX) / 2, (ActualHeight - size.Height * scale.ScaleY) / 2);
        }

        private UIElement ContentChild
        {
            get { return VisualChildrenCount > 0 ? GetVisualChild(0) as UIElement : null; }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var child = ContentChild;
            if (child == null)
                return new Size();
            // The content keeps its natural size; the zoombox takes the room it is given.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = child.DesiredSize;
            return new Size(double.IsInfinity(constraint.Width) ? desired.Width : constraint.Width,
                            double.IsInfinity(constraint.Height) ? desired.Height : constraint.Height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var child = ContentChild;
            if (child != null)
            {
                child.Arrange(new Rect(child.DesiredSize));
                child.RenderTransformOrigin = new Point(0, 0);
                child.RenderTransform = contentTransform;
            }
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // A background makes the empty area take mouse input for panning and zooming.
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var pointer = e.GetPosition(this);
            var oldScale = scale.ScaleX;
            var newScale = Math.Max(MinScale, Math.Min(MaxScale, oldScale * Math.Pow(WheelStep, e.Delta / 120.0)));
            // The content point under the pointer stays under the pointer.
            var position = Position;
            var ratio = newScale / oldScale;
            scale.ScaleX = scale.ScaleY = newScale;
            Position = new Point(pointer.X - (pointer.X - position.X) * ratio, pointer.Y - (pointer.Y - position.Y) * ratio);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (CaptureMouse())
            {
                dragging = true;
                dragStart = e.GetPosition(this);
                dragStartPosition = Position;
                Cursor = Cursors.SizeAll;
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
                return;
            var offset = e.GetPosition(this) - dragStart;
            Position = dragStartPosition + offset;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragging)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragging = false;
            ClearValue(CursorProperty);
        }

        private static ControlTemplate CreateTemplate()
        {
            var template = new ControlTemplate(typeof(Zoombox))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            };
            return template;
        }
    }
}
