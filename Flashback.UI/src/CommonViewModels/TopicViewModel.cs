/*
 * Shows one topic by id within a space. The topic, its snapshots and their locators are read
 * lazily on first use of Title, Snapshots or UpdateContentGraph, then kept for the object's
 * lifetime. UpdateContentGraph reads the links that touch any snapshot locator's hash and builds a
 * snapshot graph from them. It then reduces that graph to a minimum spanning tree weighted by the
 * time gaps between snapshots. The result is published as ContentGraph, which raises a property
 * change for bound views.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.Contracts;
using System.Linq;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.Application;
using Flashback.Entities.DataContext;
using NLog;
using QuikGraph;
using QuikGraph.Algorithms;

namespace Flashback.UI.CommonViewModels
{
    public class TopicViewModel : PropertyChangedBase
    {
        public TopicViewModel(
            Guid topicId,
            ISpace space,
            Func
            <Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory)
        {
            Contract.Requires(space != null);
            Contract.Requires(snapshotViewModelFactory != null);

            this.topicId = topicId;
            this.space = space;
            this.snapshotViewModelFactory = snapshotViewModelFactory;
        }

        public string Title
        {
            get
            {
                EnsureTopicLoaded();
                string result = topic.Title;
                if (string.IsNullOrEmpty(result))
                {
                    // An untitled topic shows its creation time converted to local time, e.g.
                    // "Topic " followed by that date.
                    result = string.Format("Topic {0}", topic.CreationInfo.Date.ToLocalTime());
                }
                return result;
            }
            set
            {
                EnsureTopicLoaded();
                // The comparison goes through the getter, so on an untitled topic, setting the
                // exact fallback text is ignored and nothing is stored.
                if (Title == value) return;
                topic.Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        public Controls.DotGraphViewer.DotGraphViewModel ContentGraph
        {
            get { return contentGraph; }
            private set
            {
                if (Equals(value, contentGraph)) return;
                contentGraph = value;
                NotifyOfPropertyChange(() => ContentGraph);
            }
        }

        public IEnumerable<SnapshotViewModel> Snapshots
        {
            get
            {
                EnsureTopicLoaded();
                return snapshotViewModels;
            }
        }

        /// <summary>
        ///     Loads all snapshots for this topic from the space
        /// </summary>
        private void EnsureTopicLoaded()
        {
            // A non-null topic marks the load as done, and snapshotViewModels is filled in the
            // same step.
            if (topic != null)
            {
                return;
            }
            using (var dataContext = space.GetReadOnlyDataContext())
            {
                // Single throws if no topic, or more than one, has this id.
                topic =
                    dataContext.Topics.Include(t => t.Snapshots)
                        .Include(t => t.Snapshots.Select(s => s.Locators))
                        .Single(t => t.Id == topicId);
                // Snapshots are sorted newest first, and the view models built below keep that
                // order.
                topic.Snapshots =
                    topic.Snapshots.OrderByDescending(s => s.CreationInfo.Date)
                        .ToList();

                snapshotViewModels =
                    topic.Snapshots.Select(s => snapshotViewModelFactory(s, space))
                        .ToList();
            }
        }

        public void UpdateContentGraph()
        {
            EnsureTopicLoaded();
            List<Snapshot> snapshots;
            List<Link> links;
            using (var dataContext = space.GetReadOnlyDataContext())
            {
                // Snapshots come from the topic already loaded; this context is opened only to
                // read Links.
                snapshots = topic.Snapshots.ToList();
                string[] uriHashes = snapshots.SelectMany(s => s.Locators)
                    .Select(l => l.UriHash)
                    .ToArray();
                // Keeps every link whose source or target hash matches any locator of any snapshot
                // in the topic.
                links =
                     dataContext.Links.Where(
                        l =>
                            uriHashes.Contains(l.SourceUriHash) ||
                            uriHashes.Contains(l.TargetUriHash)).ToList();
            }
            var graph = SnapshotGraph.BuildGraph(snapshots, links);
            // The graph is created with parallel edges disallowed, and it copies the vertices and
            // edges of the built graph.
            var undirectedGraph = new UndirectedGraph<Snapshot, TaggedEdge<Snapshot, Link>>(false);
            undirectedGraph.AddVertexRange(graph.Vertices);
            undirectedGraph.AddEdgeRange(graph.Edges);
            // Edge weight is the seconds from the source's creation to the target's. If the target
            // is not later, the weight is 10000000, so Kruskal prefers forward-in-time links.
            // Example: 10:00:00 to 10:00:30 weighs 30, while a reversed pair weighs 10000000. A
            // disconnected graph yields a spanning forest.
            var minimumSpanningTree = undirectedGraph.MinimumSpanningTreeKruskal(e => (e.Target.CreationInfo.Date - e.Source.CreationInfo.Date).TotalSeconds <= 0 ? 10000000 : (e.Target.CreationInfo.Date - e.Source.CreationInfo.Date).TotalSeconds);
            var outputGraph = new SnapshotGraph();
            // All vertices are added, so snapshots without chosen edges still appear in the output
            // graph.
            outputGraph.AddVertexRange(graph.Vertices);
            outputGraph.AddEdgeRange(minimumSpanningTree);
            ContentGraph = new Controls.DotGraphViewer.DotGraphViewModel(outputGraph, space, snapshotViewModelFactory);
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly Func<Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory;
        private readonly ISpace space;
        private readonly Guid topicId;
        private Controls.DotGraphViewer.DotGraphViewModel contentGraph;
        private List<SnapshotViewModel> snapshotViewModels;
        private Topic topic;
    }
}
