// Replacement of the unserved DrawToolsLib: DrawingCanvas with the members Flashback's SnapshotViewModel calls, plus
// Tool to choose what the mouse draws. The user draws rectangles, ellipses, lines and text on the canvas, or drags a
// crop rectangle; Ctrl+Z removes the last shape. The markup is saved to and loaded from a string in this replacement's
// own XML format (see MarkupFormat.cs); strings it cannot read (e.g. from the original library) load as no markup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrawToolsLib
{
    /// <summary>What a left-button drag (or, for Text, a click) on the canvas makes.</summary>
    public enum ToolType
    {
        None,
        Rectangle,
        Ellipse,
        Line,
        Text,
        Crop
    }

    public class DrawingCanvas : Canvas
    {
        private const double MinShapeSize = 3;
        private const double TextInset = 2;

        private readonly List<MarkupShape> shapes = new List<MarkupShape>();
        private Rect? crop;
        private bool dragging;
        private Point dragStart;
        private Point dragEnd;
        private TextBox textEditor;

        public DrawingCanvas()
        {
            Focusable = true;
            ClipToBounds = true;
        }

        /// <summary>The colour of the shapes and text drawn from now on.</summary>
        public Color ObjectColor { get; set; } = Colors.Black;

        /// <summary>The pen width of the shapes drawn from now on.</summary>
        public double LineWidth { get; set; } = 1;

        /// <summary>The font size of the text written from now on.</summary>
        public double TextFontSize { get; set; } = 12;

        public ToolType Tool { get; set; } = ToolType.Rectangle;

        /// <summary>True when the markup changed since it was last loaded or saved.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>True when a crop rectangle is set.</summary>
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
            CancelText();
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
            CommitText();
            IsDirty = false;
            return MarkupFormat.Write(shapes, crop);
        }

        /// <summary>Draws the shapes and text (not the background nor the crop) in canvas units.</summary>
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
            {
                if (Tool == ToolType.Crop)
                    DrawCrop(dc, new Rect(dragStart, dragEnd));
                else
                    DrawShape(dc, NewShape(Tool, dragStart, dragEnd));
            }
            else if (crop.HasValue)
            {
                DrawCrop(dc, crop.Value);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (textEditor != null && textEditor.IsMouseOver)
                return;
            CommitText();
            Focus();
            var point = Clamp(e.GetPosition(this));
            switch (Tool)
            {
                case ToolType.None:
                    return;
                case ToolType.Text:
                    BeginText(point);
                    break;
                default:
                    if (!CaptureMouse())
                        return;
                    dragging = true;
                    dragStart = dragEnd = point;
                    break;
            }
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
            var large = rect.Width >= MinShapeSize || rect.Height >= MinShapeSize;
            if (Tool == ToolType.Crop)
            {
                // A click without a drag removes the crop.
                if (large || crop.HasValue)
                {
                    crop = large && rect.Width > 0 && rect.Height > 0 ? rect : (Rect?) null;
                    IsDirty = true;
                }
            }
            else if (large)
            {
                shapes.Add(NewShape(Tool, dragStart, dragEnd));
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
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && shapes.Count > 0)
            {
                shapes.RemoveAt(shapes.Count - 1);
                IsDirty = true;
                InvalidateVisual();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && dragging)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        private MarkupShape NewShape(ToolType tool, Point start, Point end)
        {
            var kind = tool == ToolType.Ellipse ? ShapeKind.Ellipse : tool == ToolType.Line ? ShapeKind.Line : ShapeKind.Rectangle;
            return new MarkupShape { Kind = kind, Start = start, End = end, Color = ObjectColor, LineWidth = LineWidth };
        }

        private void DrawShape(DrawingContext dc, MarkupShape shape)
        {
            var brush = new SolidColorBrush(shape.Color);
            brush.Freeze();
            if (shape.Kind == ShapeKind.Text)
            {
                var text = new FormattedText(shape.Text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    shape.FontSize > 0 ? shape.FontSize : TextFontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, shape.Start);
                return;
            }
            var pen = new Pen(brush, shape.LineWidth > 0 ? shape.LineWidth : 1) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            var rect = new Rect(shape.Start, shape.End);
            switch (shape.Kind)
            {
                case ShapeKind.Rectangle:
                    dc.DrawRectangle(null, pen, rect);
                    break;
                case ShapeKind.Ellipse:
                    dc.DrawEllipse(null, pen, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), rect.Width / 2, rect.Height / 2);
                    break;
                case ShapeKind.Line:
                    dc.DrawLine(pen, shape.Start, shape.End);
                    break;
            }
        }

        /// <summary>Shades what the crop leaves out and outlines the crop (on screen only; Draw does not draw it).</summary>
        private void DrawCrop(DrawingContext dc, Rect rect)
        {
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(RenderSize)), new RectangleGeometry(rect));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)), null, outside);
            dc.DrawRectangle(null, new Pen(Brushes.White, 1) { DashStyle = DashStyles.Dash }, rect);
        }

        private Point Clamp(Point point)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return point;
            return new Point(Math.Max(0, Math.Min(ActualWidth, point.X)), Math.Max(0, Math.Min(ActualHeight, point.Y)));
        }

        private void BeginText(Point point)
        {
            var brush = new SolidColorBrush(ObjectColor);
            textEditor = new TextBox
            {
                FontFamily = SystemFonts.MessageFontFamily,
                FontSize = TextFontSize,
                Foreground = brush,
                CaretBrush = brush,
                Background = Brushes.Transparent,
                BorderBrush = brush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0),
                MinWidth = 40
            };
            SetLeft(textEditor, point.X);
            SetTop(textEditor, point.Y);
            textEditor.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    CommitText();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelText();
                    e.Handled = true;
                }
            };
            textEditor.LostKeyboardFocus += (s, e) => CommitText();
            Children.Add(textEditor);
            // A text box just added may not take focus before it is laid out; Loaded tries again.
            textEditor.Loaded += (s, e) => ((TextBox) s).Focus();
            textEditor.Focus();
        }

        /// <summary>Turns the text being typed, if any, into a text shape.</summary>
        private void CommitText()
        {
            var editor = textEditor;
            if (editor == null)
                return;
            textEditor = null;
            Children.Remove(editor);
            if (!string.IsNullOrWhiteSpace(editor.Text))
            {
                shapes.Add(new MarkupShape
                {
                    Kind = ShapeKind.Text,
                    // The text box shows its text slightly right of its left edge.
                    Start = new Point(GetLeft(editor) + TextInset, GetTop(editor)),
                    Color = ((SolidColorBrush) editor.Foreground).Color,
                    FontSize = editor.FontSize,
                    Text = editor.Text
                });
                IsDirty = true;
                InvalidateVisual();
            }
        }

        private void CancelText()
        {
            var editor = textEditor;
            textEditor = null;
            if (editor != null)
                Children.Remove(editor);
        }
    }
}
