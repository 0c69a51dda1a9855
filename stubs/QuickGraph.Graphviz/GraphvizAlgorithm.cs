// Replacement of the unserved QuickGraph.Graphviz library: GraphvizAlgorithm writes a QuikGraph 2.5.0 graph as DOT text
// (only the members Flashback calls). Vertices are named by their index; every attribute value is quoted and escaped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuickGraph.Graphviz.Dot;
using QuikGraph;

namespace QuickGraph.Graphviz
{
    public delegate void FormatVertexEventHandler<TVertex>(object sender, FormatVertexEventArgs<TVertex> e);

    public class FormatVertexEventArgs<TVertex> : EventArgs
    {
        internal FormatVertexEventArgs(TVertex vertex, GraphvizVertex vertexFormatter)
        {
            Vertex = vertex;
            VertexFormatter = vertexFormatter;
        }

        public TVertex Vertex { get; }

        /// <summary>The attributes of this vertex only; a handler sets them.</summary>
        public GraphvizVertex VertexFormatter { get; }
    }

    public class GraphvizAlgorithm<TVertex, TEdge> where TEdge : IEdge<TVertex>
    {
        private readonly IEdgeListGraph<TVertex, TEdge> visitedGraph;

        public GraphvizAlgorithm(IEdgeListGraph<TVertex, TEdge> graph)
        {
            visitedGraph = graph ?? throw new ArgumentNullException(nameof(graph));
        }

        public GraphvizGraph GraphFormat { get; } = new GraphvizGraph();

        public GraphvizVertex CommonVertexFormat { get; } = new GraphvizVertex();

        public GraphvizEdge CommonEdgeFormat { get; } = new GraphvizEdge();

        /// <summary>Raised once for each vertex, in the order of <c>Vertices</c>, while <see cref="Generate"/> writes it.</summary>
        public event FormatVertexEventHandler<TVertex> FormatVertex;

        /// <summary>Returns the graph as DOT text (<c>digraph</c> with <c>-&gt;</c>, or <c>graph</c> with <c>--</c>).</summary>
        public string Generate()
        {
            var dot = new StringBuilder();
            var directed = visitedGraph.IsDirected;
            dot.Append(directed ? "digraph G {" : "graph G {").Append('\n');

            if (GraphFormat.RankDirection != GraphvizRankDirection.TB)
                dot.Append("rankdir=").Append(GraphFormat.RankDirection.ToString()).Append(";\n");

            var common = VertexAttributes(CommonVertexFormat);
            if (common.Count > 0)
                dot.Append("node [").Append(string.Join(", ", common)).Append("];\n");
            var commonEdge = EdgeAttributes(CommonEdgeFormat);
            if (commonEdge.Count > 0)
                dot.Append("edge [").Append(string.Join(", ", commonEdge)).Append("];\n");

            // Vertex names are their indexes in Vertices (default equality of TVertex).
            var ids = new Dictionary<TVertex, int>();
            foreach (var vertex in visitedGraph.Vertices)
            {
                var id = ids.Count;
                ids.Add(vertex, id);
                var format = new GraphvizVertex();
                FormatVertex?.Invoke(this, new FormatVertexEventArgs<TVertex>(vertex, format));
                dot.Append(id.ToString(CultureInfo.InvariantCulture));
                var attributes = VertexAttributes(format);
                if (attributes.Count > 0)
                    dot.Append(" [").Append(string.Join(", ", attributes)).Append(']');
                dot.Append(";\n");
            }

            var arrow = directed ? " -> " : " -- ";
            foreach (var edge in visitedGraph.Edges)
            {
                dot.Append(ids[edge.Source].ToString(CultureInfo.InvariantCulture))
                   .Append(arrow)
                   .Append(ids[edge.Target].ToString(CultureInfo.InvariantCulture))
                   .Append(";\n");
            }

            dot.Append("}\n");
            return dot.ToString();
        }

        private static List<string> VertexAttributes(GraphvizVertex format)
        {
            var attributes = new List<string>();
            if (format.Shape != GraphvizVertexShape.Unspecified)
                attributes.Add("shape=" + format.Shape.ToString().ToLowerInvariant());
            if (format.StrokeColor.HasValue)
                attributes.Add("color=" + Quote(format.StrokeColor.Value.ToDot()));
            if (format.Label != null)
                attributes.Add("label=" + Quote(format.Label));
            return attributes;
        }

        private static List<string> EdgeAttributes(GraphvizEdge format)
        {
            var attributes = new List<string>();
            if (format.StrokeGraphvizColor.HasValue)
                attributes.Add("color=" + Quote(format.StrokeGraphvizColor.Value.ToDot()));
            return attributes;
        }

        /// <summary>
        /// A DOT quoted string: backslash and double quote are escaped, line breaks become Graphviz's centred
        /// line break <c>\n</c>, other control characters are dropped.
        /// </summary>
        private static string Quote(string value)
        {
            var quoted = new StringBuilder(value.Length + 2).Append('"');
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case '\\': quoted.Append("\\\\"); break;
                    case '"': quoted.Append("\\\""); break;
                    case '\r':
                        if (i + 1 < value.Length && value[i + 1] == '\n') i++;
                        quoted.Append("\\n");
                        break;
                    case '\n': quoted.Append("\\n"); break;
                    default:
                        if (!char.IsControl(c)) quoted.Append(c);
                        break;
                }
            }
            return quoted.Append('"').ToString();
        }
    }
}
