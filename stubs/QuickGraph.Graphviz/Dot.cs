// Replacement of the unserved QuickGraph.Graphviz library (format objects of QuickGraph.Graphviz.Dot): only the members
// Flashback calls, each written out as a real DOT attribute by GraphvizAlgorithm.Generate().
using System.Globalization;

namespace QuickGraph.Graphviz.Dot
{
    /// <summary>The DOT <c>rankdir</c> attribute; <see cref="TB"/> is Graphviz's default and is not written.</summary>
    public enum GraphvizRankDirection
    {
        TB,
        LR
    }

    /// <summary>The DOT <c>shape</c> attribute of a node; <see cref="Unspecified"/> writes none.</summary>
    public enum GraphvizVertexShape
    {
        Unspecified,
        Box
    }

    /// <summary>A colour with alpha; written as <c>#RRGGBB</c>, or <c>#RRGGBBAA</c> when not opaque.</summary>
    public struct GraphvizColor
    {
        private readonly byte a, r, g, b;

        public GraphvizColor(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        internal string ToDot()
        {
            var rgb = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
            return a == 255 ? rgb : rgb + a.ToString("X2", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Graph-wide attributes.</summary>
    public class GraphvizGraph
    {
        public GraphvizRankDirection RankDirection { get; set; }
    }

    /// <summary>Node attributes: the common ones (<c>node [...]</c>) or those of one vertex.</summary>
    public class GraphvizVertex
    {
        public string Label { get; set; }

        public GraphvizVertexShape Shape { get; set; }

        /// <summary>The outline colour (DOT <c>color</c>); null writes none.</summary>
        public GraphvizColor? StrokeColor { get; set; }
    }

    /// <summary>Edge attributes: the common ones (<c>edge [...]</c>).</summary>
    public class GraphvizEdge
    {
        /// <summary>The line colour (DOT <c>color</c>); null writes none.</summary>
        public GraphvizColor? StrokeGraphvizColor { get; set; }
    }
}
