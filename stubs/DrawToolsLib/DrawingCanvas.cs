// Replacement of the unserved DrawToolsLib: DrawingCanvas with the members Flashback's SnapshotViewModel calls. The user
// draws rectangles on the canvas with the left button. The markup is saved to and loaded from a string in this
// replacement's own XML format (see MarkupFormat.cs); strings it cannot read (e.g. from the original library) load as no
// markup.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrawToolsLib
{
    public class DrawingCanvas : Canvas
    {
        private const double MinShapeSize = 3;

        private readonly List<MarkupShape> shapes = new List<MarkupShape>();
        private Rect? crop;
        private bool dragging;
        private Point dragStart;
        private Point dragEnd;

        public DrawingCanvas()
        {
            Focusable = true;
            ClipToBounds = true;
        }

        /// <summary>The colour of the shapes drawn from now on.</summary>
        public Color ObjectColor { get; set; } = Colors.Black;

        /// <summary>The pen width of the shapes drawn from now on.</summary>
        public double LineWidth { get; set; } = 1;

        /// <summary>Set by SnapshotViewModel; this replacement draws no text.</summary>
        public double TextFontSize { get; set; } = 12;

        /// <summary>True when the markup changed since it was last loaded or saved.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>True when the loaded markup has a crop rectangle.</summary>
        public bool IsCropEnabled
        {
            get { return crop.HasValue; }
        }

        /// <summary>The crop rectangle in canvas units; <see cref="Rect.Empty"/> when none is set.</summary>
        public Rect CropRectangle
        {
            get { return crop ?? Rect.Empty; }
        }

        /// <summary>Replaces the markup by the one in <paramref name="markup"/>; null, empty or unreadable markup clears it.</summary>
        public void LoadFromString(string markup)
        {
            dragging = false;
            shapes.Clear();
            crop = null;
            if (MarkupFormat.TryRead(markup, out var loadedShapes, out var loadedCrop))
            {
                shapes.AddRange(loadedShapes);
                crop = loadedCrop;
            }
            IsDirty = false;
            InvalidateVisual();
        }

        /// <summary>The markup as a string (empty when there is none); the canvas is then no longer dirty.</summary>
        public string SaveToString()
        {
            IsDirty = false;
            return MarkupFormat.Write(shapes, crop);
        }

        /// <summary>Draws the shapes (not the background nor the crop) in canvas units.</summary>
        public void Draw(DrawingContext drawingContext)
        {
            foreach (var shape in shapes)
                DrawShape(drawingContext, shape);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            Draw(dc);
            if (dragging)
                DrawShape(dc, NewShape());
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            if (!CaptureMouse())
                return;
            dragging = true;
            dragStart = dragEnd = Clamp(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
                return;
            dragEnd = Clamp(e.GetPosition(this));
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!dragging)
                return;
            dragEnd = Clamp(e.GetPosition(this));
            dragging = false;
            ReleaseMouseCapture();
            var rect = new Rect(dragStart, dragEnd);
            if (rect.Width >= MinShapeSize || rect.Height >= MinShapeSize)
            {
                shapes.Add(NewShape());
                IsDirty = true;
            }
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (dragging)
            {
                dragging = false;
                InvalidateVisual();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            if (e.Key == Key.Escape && dragging)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        private MarkupShape NewShape()
        {
            return new MarkupShape { Start = dragStart, End = dragEnd, Color = ObjectColor, LineWidth = LineWidth };
        }

        private static void DrawShape(DrawingContext dc, MarkupShape shape)
        {
            var brush = new SolidColorBrush(shape.Color);
            brush.Freeze();
            var pen = new Pen(brush, shape.LineWidth > 0 ? shape.LineWidth : 1) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            dc.DrawRectangle(null, pen, new Rect(shape.Start, shape.End));
        }

        private Point Clamp(Point point)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return point;
            return new Point(Math.Max(0, Math.Min(ActualWidth, point.X)), Math.Max(0, Math.Min(ActualHeight, point.Y)));
        }
    }
}
