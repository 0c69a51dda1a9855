/*
 * Builds a bidirectional graph of snapshot view models from a source snapshot graph and tracks
 * which snapshot has focus. The constructor wraps each source vertex through the injected factory
 * and indexes the wrappers by snapshot id. It then rebuilds each source edge between the matching
 * wrappers, tagging the edge with a LinkViewModel that reports whether the underlying link is
 * implicit. FocusedSnapshot and Graph raise change notifications only when their value actually
 * changes.
 */
namespace Flashback.UI.Controls.DocumentSnapshotGraphViewer
{
    using System;
    using System.Linq;

    using Caliburn.Micro;

    using Flashback.Application;
    using Flashback.Entities.DataContext;
    using Flashback.UI.CommonViewModels;

    using JetBrains.Annotations;

    using QuikGraph;

    using SnapshotViewModel = CommonViewModels.SnapshotViewModel;

    public class LinkViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Kept only to answer IsImplicit; Source and Target arrive separately as already-wrapped
        /// view models.
        /// </summary>
        private readonly Link link;

        public LinkViewModel(Link link, SnapshotViewModel source, SnapshotViewModel target)
        {
            this.link = link;
            this.Source = source;
            this.Target = target;
        }

        public SnapshotViewModel Source { get; private set; }

        public SnapshotViewModel Target { get; private set; }

        public bool IsImplicit
        {
            get
            {
                return this.link.IsImplicit;
            }
        }
    }

    public class SnapshotGraphViewModel : PropertyChangedBase
    {
        private readonly ISpace space;

        private SnapshotViewModel focusedSnapshot;
        private BidirectionalGraph<SnapshotViewModel, TaggedEdge<SnapshotViewModel, LinkViewModel>> graph;

        public SnapshotGraphViewModel(SnapshotGraph sourceGraph, ISpace space, Func<Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory)
        {
            this.space = space;

            this.Graph = new BidirectionalGraph<SnapshotViewModel, TaggedEdge<SnapshotViewModel, LinkViewModel>>();

            // ToList runs the factory exactly once per vertex, so the graph and the lookup
            // dictionary share the same wrapper instances. Re-enumerating the lazy Select would
            // create new wrappers that the edges would not point to.
            var vertices = sourceGraph.Vertices.Select(s => snapshotViewModelFactory(s, this.space)).ToList();

            this.Graph.AddVertexRange(vertices);

            // ToDictionary throws if two wrappers report the same SnapshotId.
            var snapshotsDict = vertices.ToDictionary(s => s.SnapshotId, s => s);

            // Endpoints are resolved through the dictionary so each edge joins the wrapper
            // instances already added as vertices. The query is lazy and runs when AddEdgeRange
            // enumerates it. At that point, an edge whose endpoint id has no wrapper throws
            // KeyNotFoundException.
            var edges = sourceGraph.Edges.Select(
                edge => new TaggedEdge<SnapshotViewModel, LinkViewModel>(
                                     snapshotsDict[edge.Source.Id],
                                     snapshotsDict[edge.Target.Id],
                                     new LinkViewModel(edge.Tag, snapshotsDict[edge.Source.Id], snapshotsDict[edge.Target.Id])));

            this.Graph.AddEdgeRange(edges);
        }

        public SnapshotViewModel FocusedSnapshot
        {
            get
            {
                return this.focusedSnapshot;
            }

            set
            {
                // Reselecting the same snapshot returns early, so bound views get no redundant
                // notification.
                if (Equals(value, this.focusedSnapshot))
                {
                    return;
                }

                this.focusedSnapshot = value;
                this.NotifyOfPropertyChange(() => this.FocusedSnapshot);
            }
        }

        public BidirectionalGraph<SnapshotViewModel, TaggedEdge<SnapshotViewModel, LinkViewModel>> Graph
        {
            get
            {
                return this.graph;
            }

            // Only the constructor assigns the graph. The notification fires before any handler
            // can be attached.
            private set
            {
                if (Equals(value, this.graph))
                {
                    return;
                }

                this.graph = value;
                this.NotifyOfPropertyChange(() => this.Graph);
            }
        }
    }
}
