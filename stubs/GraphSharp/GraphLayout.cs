// Replacement of the unserved GraphSharp library: GraphLayout<TVertex, TEdge, TGraph>, the control Flashback's
// DocumentSnapshotGraphLayout derives from, with only its Graph property. It shows each vertex of Graph in a box (through
// the vertex type's DataTemplate, else its ToString()), lays them out in layers (a simple Sugiyama layout: cycles
// broken by a depth-first search, longest-path layers top to bottom, barycentre ordering within layers) and draws the
// edges as straight lines, with arrowheads when the graph is directed. It lays out again when the graph changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuikGraph;

namespace GraphSharp.Controls
{
    public class GraphLayout<TVertex, TEdge, TGraph> : Panel
        where TEdge : IEdge<TVertex>
        where TGraph : class, IVertexAndEdgeListGraph<TVertex, TEdge>
    {
        public static readonly DependencyProperty GraphProperty = DependencyProperty.Register(
            nameof(Graph), typeof(TGraph), typeof(GraphLayout<TVertex, TEdge, TGraph>),
            new FrameworkPropertyMetadata(null, (d, e) => ((GraphLayout<TVertex, TEdge, TGraph>) d).OnGraphChanged((TGraph) e.OldValue, (TGraph) e.NewValue)));

        private const double LayerGap = 40;
        private const double VertexGap = 20;
        private const double ArrowLength = 9;
        private const int OrderingSweeps = 4;

        private readonly Dictionary<TVertex, FrameworkElement> vertexElements = new Dictionary<TVertex, FrameworkElement>();
        private readonly Dictionary<TVertex, Rect> vertexBounds = new Dictionary<TVertex, Rect>();
        private List<List<TVertex>> layers = new List<List<TVertex>>();
        private bool rebuildPending;

        public TGraph Graph
        {
            get { return (TGraph) GetValue(GraphProperty); }
            set { SetValue(GraphProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (UIElement child in InternalChildren)
                child.Measure(infinite);

            vertexBounds.Clear();
            var layerWidths = layers.Select(layer => layer.Sum(v => vertexElements[v].DesiredSize.Width) + VertexGap * Math.Max(0, layer.Count - 1)).ToList();
            var width = layerWidths.Count > 0 ? layerWidths.Max() : 0;
            var y = 0.0;
            for (var i = 0; i < layers.Count; i++)
            {
                // Each layer is centred under the widest one.
                var x = (width - layerWidths[i]) / 2;
                var height = 0.0;
                foreach (var vertex in layers[i])
                {
                    var size = vertexElements[vertex].DesiredSize;
                    vertexBounds[vertex] = new Rect(new Point(x, y), size);
                    x += size.Width + VertexGap;
                    height = Math.Max(height, size.Height);
                }
                // Boxes of a layer share its vertical centre.
                foreach (var vertex in layers[i])
                {
                    var bounds = vertexBounds[vertex];
                    bounds.Y = y + (height - bounds.Height) / 2;
                    vertexBounds[vertex] = bounds;
                }
                y += height + (i + 1 < layers.Count ? LayerGap : 0);
            }
            // The edges are drawn by OnRender, which must see the new positions.
            InvalidateVisual();
            return new Size(width, y);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var pair in vertexElements)
            {
                Rect bounds;
                pair.Value.Arrange(vertexBounds.TryGetValue(pair.Key, out bounds) ? bounds : new Rect(pair.Value.DesiredSize));
            }
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var graph = Graph;
            if (graph == null)
                return;
            var pen = new Pen(Brushes.Gray, 1);
            pen.Freeze();
            foreach (var edge in graph.Edges)
            {
                Rect source, target;
                if (!vertexBounds.TryGetValue(edge.Source, out source) || !vertexBounds.TryGetValue(edge.Target, out target))
                    continue;
                if (EqualityComparer<TVertex>.Default.Equals(edge.Source, edge.Target))
                {
                    // A self-loop is a small circle on the right side of the box.
                    dc.DrawEllipse(null, pen, new Point(source.Right + 6, source.Top + source.Height / 2), 6, 6);
                    continue;
                }
                var from = BorderPoint(source, Centre(target));
                var to = BorderPoint(target, Centre(source));
                dc.DrawLine(pen, from, to);
                if (graph.IsDirected)
                    DrawArrowHead(dc, from, to);
            }
        }

        private void OnGraphChanged(TGraph oldGraph, TGraph newGraph)
        {
            if (oldGraph is IMutableVertexSet<TVertex> oldVertices)
            {
                oldVertices.VertexAdded -= OnVertexChanged;
                oldVertices.VertexRemoved -= OnVertexChanged;
            }
            if (oldGraph is IMutableEdgeListGraph<TVertex, TEdge> oldEdges)
            {
                oldEdges.EdgeAdded -= OnEdgeChanged;
                oldEdges.EdgeRemoved -= OnEdgeChanged;
            }
            if (newGraph is IMutableVertexSet<TVertex> newVertices)
            {
                newVertices.VertexAdded += OnVertexChanged;
                newVertices.VertexRemoved += OnVertexChanged;
            }
            if (newGraph is IMutableEdgeListGraph<TVertex, TEdge> newEdges)
            {
                newEdges.EdgeAdded += OnEdgeChanged;
                newEdges.EdgeRemoved += OnEdgeChanged;
            }
            Rebuild();
        }

        private void OnVertexChanged(TVertex vertex)
        {
            ScheduleRebuild();
        }

        private void OnEdgeChanged(TEdge edge)
        {
            ScheduleRebuild();
        }

        /// <summary>Coalesces the changes of a graph being filled into one layout; changes may come from any thread.</summary>
        private void ScheduleRebuild()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
            {
                if (rebuildPending)
                    return;
                rebuildPending = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    rebuildPending = false;
                    Rebuild();
                }));
            }));
        }

        private void Rebuild()
        {
            InternalChildren.Clear();
            vertexElements.Clear();
            vertexBounds.Clear();
            layers = new List<List<TVertex>>();
            var graph = Graph;
            if (graph != null)
            {
                foreach (var vertex in graph.Vertices)
                {
                    var element = new Border
                    {
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(3),
                        Background = Brushes.White,
                        Padding = new Thickness(6, 3, 6, 3),
                        Child = new ContentPresenter { Content = vertex }
                    };
                    vertexElements[vertex] = element;
                    InternalChildren.Add(element);
                }
                layers = ComputeLayers(graph);
            }
            InvalidateMeasure();
            InvalidateVisual();
        }

        private static List<List<TVertex>> ComputeLayers(TGraph graph)
        {
            var vertices = graph.Vertices.ToList();
            var outEdges = vertices.ToDictionary(v => v, v => new List<TVertex>());
            foreach (var edge in graph.Edges)
            {
                if (outEdges.ContainsKey(edge.Source) && outEdges.ContainsKey(edge.Target) &&
                    !EqualityComparer<TVertex>.Default.Equals(edge.Source, edge.Target))
                    outEdges[edge.Source].Add(edge.Target);
            }

            // Iterative depth-first search: an edge to a vertex still on the stack closes a cycle and is left out of
            // the layering; reversed finishing order is then a topological order of the other edges.
            var state = vertices.ToDictionary(v => v, v => 0); // 0 unvisited, 1 on the stack, 2 finished
            var finished = new List<TVertex>();
            var forward = vertices.ToDictionary(v => v, v => new List<TVertex>());
            foreach (var root in vertices)
            {
                if (state[root] != 0)
                    continue;
                var stack = new Stack<KeyValuePair<TVertex, int>>();
                stack.Push(new KeyValuePair<TVertex, int>(root, 0));
                state[root] = 1;
                while (stack.Count > 0)
                {
                    var top = stack.Pop();
                    var vertex = top.Key;
                    var next = top.Value;
                    var targets = outEdges[vertex];
                    if (next < targets.Count)
                    {
                        stack.Push(new KeyValuePair<TVertex, int>(vertex, next + 1));
                        var target = targets[next];
                        if (state[target] == 1)
                            continue;
                        forward[vertex].Add(target);
                        if (state[target] == 0)
                        {
                            state[target] = 1;
                            stack.Push(new KeyValuePair<TVertex, int>(target, 0));
                        }
                    }
                    else
                    {
                        state[vertex] = 2;
                        finished.Add(vertex);
                    }
                }
            }
            finished.Reverse();

            var layerOf = vertices.ToDictionary(v => v, v => 0);
            foreach (var vertex in finished)
            {
                foreach (var target in forward[vertex])
                    layerOf[target] = Math.Max(layerOf[target], layerOf[vertex] + 1);
            }
            var layerCount = vertices.Count == 0 ? 0 : layerOf.Values.Max() + 1;
            var result = Enumerable.Range(0, layerCount).Select(i => new List<TVertex>()).ToList();
            foreach (var vertex in finished)
                result[layerOf[vertex]].Add(vertex);

            // Barycentre ordering: each layer is sorted by the mean position of its neighbours in the layer before,
            // sweeping down and then up; vertices without such neighbours keep their place.
            var neighbours = vertices.ToDictionary(v => v, v => new List<TVertex>());
            foreach (var pair in forward)
            {
                foreach (var target in pair.Value)
                {
                    neighbours[pair.Key].Add(target);
                    neighbours[target].Add(pair.Key);
                }
            }
            for (var sweep = 0; sweep < OrderingSweeps; sweep++)
            {
                var down = sweep % 2 == 0;
                for (var k = 1; k < result.Count; k++)
                {
                    var i = down ? k : result.Count - 1 - k;
                    var reference = result[down ? i - 1 : i + 1];
                    var position = new Dictionary<TVertex, int>();
                    for (var p = 0; p < reference.Count; p++)
                        position[reference[p]] = p;
                    var layer = result[i];
                    var keys = new Dictionary<TVertex, double>();
                    for (var p = 0; p < layer.Count; p++)
                    {
                        var placed = neighbours[layer[p]].Where(position.ContainsKey).Select(n => (double) position[n]).ToList();
                        keys[layer[p]] = placed.Count > 0 ? placed.Average() : p;
                    }
                    result[i] = layer.Select((v, p) => new { v, p }).OrderBy(x => keys[x.v]).ThenBy(x => x.p).Select(x => x.v).ToList();
                }
            }
            return result;
        }

        private static Point Centre(Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>Where the line from the centre of <paramref name="rect"/> towards <paramref name="towards"/> leaves the rectangle.</summary>
        private static Point BorderPoint(Rect rect, Point towards)
        {
            var centre = Centre(rect);
            var direction = towards - centre;
            if (direction.X == 0 && direction.Y == 0)
                return centre;
            var scaleX = direction.X == 0 ? double.PositiveInfinity : rect.Width / 2 / Math.Abs(direction.X);
            var scaleY = direction.Y == 0 ? double.PositiveInfinity : rect.Height / 2 / Math.Abs(direction.Y);
            return centre + direction * Math.Min(1, Math.Min(scaleX, scaleY));
        }

        private static void DrawArrowHead(DrawingContext dc, Point from, Point to)
        {
            var direction = to - from;
            if (direction.Length < 1e-6)
                return;
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            var back = to - direction * ArrowLength;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(to, true, true);
                context.LineTo(back + normal * (ArrowLength / 2.5), true, false);
                context.LineTo(back - normal * (ArrowLength / 2.5), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(Brushes.Gray, null, geometry);
        }
    }
}
