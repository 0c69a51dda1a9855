// Replacement of the unserved DrawToolsLib: the markup string of DrawingCanvas, in this replacement's own XML format:
//   <DrawingMarkup version="1">
//     <Crop x="10" y="20" width="100" height="50"/>
//     <Rectangle x1="0" y1="0" x2="5" y2="5" color="#FFFF0000" lineWidth="3"/>
//   </DrawingMarkup>
// Numbers use the invariant culture; shapes keep their order (later ones are drawn on top).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace DrawToolsLib
{
    internal sealed class MarkupShape
    {
        public Point Start;
        public Point End;
        public Color Color;
        public double LineWidth;
    }

    internal static class MarkupFormat
    {
        private const string RootName = "DrawingMarkup";

        public static string Write(IEnumerable<MarkupShape> shapes, Rect? crop)
        {
            var root = new XElement(RootName, new XAttribute("version", 1));
            if (crop.HasValue)
            {
                root.Add(new XElement("Crop",
                    Number("x", crop.Value.X), Number("y", crop.Value.Y),
                    Number("width", crop.Value.Width), Number("height", crop.Value.Height)));
            }
            foreach (var shape in shapes)
            {
                root.Add(new XElement("Rectangle",
                    Number("x1", shape.Start.X), Number("y1", shape.Start.Y),
                    Number("x2", shape.End.X), Number("y2", shape.End.Y),
                    ColorAttribute(shape.Color),
                    Number("lineWidth", shape.LineWidth)));
            }
            return root.HasElements ? root.ToString(SaveOptions.DisableFormatting) : string.Empty;
        }

        /// <summary>Reads markup written by <see cref="Write"/>; false for any other string. Unknown or broken elements are skipped.</summary>
        public static bool TryRead(string markup, out List<MarkupShape> shapes, out Rect? crop)
        {
            shapes = new List<MarkupShape>();
            crop = null;
            if (string.IsNullOrWhiteSpace(markup))
                return true;
            XElement root;
            try
            {
                root = XElement.Parse(markup);
            }
            catch (XmlException)
            {
                return false;
            }
            if (root.Name != RootName)
                return false;

            foreach (var element in root.Elements())
            {
                try
                {
                    switch (element.Name.LocalName)
                    {
                        case "Crop":
                            var rect = new Rect(Read(element, "x"), Read(element, "y"), Read(element, "width"), Read(element, "height"));
                            if (rect.Width > 0 && rect.Height > 0)
                                crop = rect;
                            break;
                        case "Rectangle":
                            shapes.Add(new MarkupShape
                            {
                                Start = new Point(Read(element, "x1"), Read(element, "y1")),
                                End = new Point(Read(element, "x2"), Read(element, "y2")),
                                Color = ReadColor(element),
                                LineWidth = Read(element, "lineWidth")
                            });
                            break;
                    }
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            return true;
        }

        private static XAttribute Number(string name, double value)
        {
            return new XAttribute(name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static XAttribute ColorAttribute(Color color)
        {
            return new XAttribute("color", string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B));
        }

        private static double Read(XElement element, string name)
        {
            var value = (string) element.Attribute(name) ?? throw new FormatException("missing " + name);
            var number = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsNaN(number) || double.IsInfinity(number))
                throw new FormatException(name + " is not finite");
            return number;
        }

        /// <summary>Reads <c>#AARRGGBB</c> (or <c>#RRGGBB</c>, opaque).</summary>
        private static Color ReadColor(XElement element)
        {
            var text = (string) element.Attribute("color") ?? throw new FormatException("missing color");
            if (!text.StartsWith("#", StringComparison.Ordinal) || (text.Length != 9 && text.Length != 7) ||
                !text.Skip(1).All(Uri.IsHexDigit))
                throw new FormatException("bad color " + text);
            var argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (text.Length == 7)
                argb |= 0xFF000000;
            return Color.FromArgb((byte) (argb >> 24), (byte) (argb >> 16), (byte) (argb >> 8), (byte) argb);
        }
    }
}
