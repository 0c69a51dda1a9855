/*
 * Groups recorded page snapshots into topics, using an undirected graph in which each edge is a
 * link between two snapshots' URIs. A link becomes an edge only if the target snapshot was created
 * no earlier than the source and no more than the browsing delay after it. Attach and remove calls
 * keep the graph and the URI lookups in step, and record per-URI additions and removals in a
 * shared WorkingState. They also set a dirty flag. EnsureTopicsUpdated clears that flag by turning
 * each connected component of more than one snapshot into a topic. Topic-dependent members refresh
 * topics before they read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Flashback.Application.Recorder;
using Flashback.Common;
using Flashback.Entities.DataContext;
using JetBrains.Annotations;
using NLog;
using QuikGraph;
using QuikGraph.Algorithms;

namespace Flashback.Application
{



public class CondensedSnapshotHeap
{
   /// <summary>
   /// Vertices are the tracked snapshots; each edge carries the link that produced it, so one link
   /// can appear on several edges.
   /// </summary>
   private readonly UndirectedGraph<Snapshot, TaggedEdge<Snapshot, Link>> graph = new UndirectedGraph<Snapshot, TaggedEdge<Snapshot, Link>>();
   /// <summary>
   /// Stops AttachLink from indexing the same link twice; RemoveLink takes the link out again.
   /// </summary>
   private readonly HashSet<Link> knownLinks = new HashSet<Link>();
   /// <summary>
   /// Indexes every link under both its source and its target URI, so attaching a snapshot can find
   /// the links that touch any of its locators.
   /// </summary>
   private readonly EditableLookupWithUniqueValues<Uri, Link> links = new EditableLookupWithUniqueValues<Uri, Link>();
   /// <summary>
   /// With the default MaxValue, no time gap rules out an edge.
   /// </summary>
   private readonly TimeSpan maxBrowsingDelay = TimeSpan.MaxValue;
   /// <summary>
   /// Largest hop count from an auto-recorded snapshot to a manually recorded one in its topic at
   /// which the auto snapshot still counts as worth saving.
   /// </summary>
   private readonly int maxDistanceToPinned = 4;
   /// <summary>
   /// Maps every locator URI of a snapshot, not only its primary URI, to that snapshot; snapshots
   /// without a primary URI are never added here.
   /// </summary>
   private readonly EditableLookup<Uri, Snapshot> snapshots = new EditableLookup<Uri, Snapshot>();
   private readonly Dictionary<Guid, Snapshot> snapshotsById = new Dictionary<Guid, Snapshot>();
   private readonly WorkingState workingState = new WorkingState();
   /// <summary>
   /// Set by every change to the graph and cleared only by EnsureTopicsUpdated.
   /// </summary>
   private bool needTopicRebuild = true;


   public CondensedSnapshotHeap()
   {
   }

   public CondensedSnapshotHeap(TimeSpan maxBrowsingDelay)
   {
      this.maxBrowsingDelay = maxBrowsingDelay;
   }

   public CondensedSnapshotHeap([NotNull] IEnumerable<Snapshot> snapshots, [NotNull] IEnumerable<Link> links)
      : this(snapshots, links, TimeSpan.MaxValue)
   {
   }

   public CondensedSnapshotHeap(
      [NotNull] IEnumerable<Snapshot> snapshotsToAttach,
      [NotNull] IEnumerable<Link> linksToAttach,
      TimeSpan maxBrowsingDelay
      )
   {
      this.maxBrowsingDelay = maxBrowsingDelay;

      // Snapshots are attached before links, so each link's first scan already sees every snapshot
      // it can connect.
      foreach ( Snapshot snapshot in snapshotsToAttach )
         AttachSnapshot(snapshot);
      foreach ( Link link in linksToAttach )
         AttachLink(link);
   }


   [NotNull]
   public IEnumerable<Snapshot> Snapshots
   {
      get { return graph.Vertices; }
   }

   public int SnapshotCount
   {
      get { return graph.VertexCount; }
   }

   [NotNull]
   public IEnumerable<Link> TopicLinks
   {
      get { return graph.Edges.Select(e => e.Tag); }
   }

   [NotNull]
   public IEnumerable<Topic> Topics
   {
      get
      {
         EnsureTopicsUpdated();

         // A snapshot with several locators is listed once per URI, so Distinct is needed to
         // return each topic once.
         return snapshots.SelectMany(s => s)
            .Select(s => s.Topic)
            .Where(t => t != null)
            .Distinct();
      }
   }

   [CanBeNull]
   public SnapshotSubGraphWithTopics ExportTopicRelatedItemsToSave([NotNull] Snapshot snapshotFromTopic)
   {
      Contract.Requires(snapshotFromTopic != null);

      EnsureTopicsUpdated();

      // Looks the snapshot up by Id, so a different instance with the same Id resolves to the
      // tracked one.
      Snapshot trackedSnapshot = snapshotsById.GetValueOrDefault(snapshotFromTopic.Id);

      if ( trackedSnapshot == null )
         return null;

      if ( trackedSnapshot.IsAutoRecorded && !IsNearManuallyRecordedSnapshotInTopic(trackedSnapshot) )
         return null;

      var result = new SnapshotSubGraphWithTopics();
      Topic topic = trackedSnapshot.Topic;

      Snapshot[] topicSnapshots;
      if ( topic != null )
      {
         // Only snapshots near a manually recorded one are exported. All of them share this topic,
         // so Topics holds at most one clone.
         topicSnapshots = topic.Snapshots.Where(IsNearManuallyRecordedSnapshotInTopic).ToArray();
         result.Topics = topicSnapshots.Select(s => s.Topic)
            .Distinct()
            .Select(t => t.CloneWithoutSnapshots())
            .ToArray();
         var relatedSnapshotUris = new HashSet<Uri>(topicSnapshots.Select(s => s.PrimaryUri));
         // Keeps only links whose two ends are both exported snapshots, so the saved subgraph has
         // no dangling links.
         result.Links = topicSnapshots
            .SelectMany(s => links[s.PrimaryUri])
            .Where(l => relatedSnapshotUris.Contains(l.SourceUri) && relatedSnapshotUris.Contains(l.TargetUri))
            .Distinct()
            .ToArray();
      }
      else
      {
         // A snapshot without a topic is exported alone, with no links.
         topicSnapshots = new[]
                          {
                             trackedSnapshot
                          };
         result.Topics = new Topic[0];
         result.Links = new Link[0];
      }
      result.Snapshots = topicSnapshots.Select(s =>
         {
            // The clone drops the topic object but keeps the topic's Id, so the saved snapshot
            // still refers to the exported topic.
            Snapshot clone = s.CloneWithoutTopic();
            if ( s.Topic != null )
               clone.TopicId = s.Topic.Id;
            return clone;
         })
         .ToArray();

      return result;
   }

   public bool RemoveSnapshot([NotNull] Snapshot snapshot)
   {
      Contract.Requires(snapshot != null);

      Snapshot trackedSnapshot = snapshotsById.GetValueOrDefault(snapshot.Id);

      if ( trackedSnapshot != null )
      {
         // Incident edges are collected before RemoveVertex drops them with the vertex, so their
         // links can still be reported as removed.
         TaggedEdge<Snapshot, Link>[] removedEdges = graph.Edges.Where(e => e.Source == trackedSnapshot || e.Target == trackedSnapshot).ToArray();
         graph.RemoveVertex(trackedSnapshot);

         // Mirrors AttachSnapshot, which indexes locators only for snapshots with a primary URI.
         if ( trackedSnapshot.PrimaryUri != null )
         {
            foreach ( Locator locator in trackedSnapshot.Locators )
               snapshots.Remove(locator.Uri, trackedSnapshot);
         }
         snapshotsById.Remove(snapshot.Id);

         OnSnapshotRemoved(snapshot);

         foreach ( TaggedEdge<Snapshot, Link> edge in removedEdges )
            OnLinkRemoved(edge.Tag);
         needTopicRebuild = true;

         return true;
      }
      return false;
   }

   /// <summary>
   /// Drops the link from the URI index and removes every edge whose link has the same Key. It
   /// reports a removal only if at least one edge was removed.
   /// </summary>
   public bool RemoveLink([NotNull] Link link)
   {
      Contract.Requires(link != null);

      links.Remove(link.SourceUri, link);
      links.Remove(link.TargetUri, link);

      int count = graph.RemoveEdgeIf(e => e.Tag.Key == link.Key);

      if ( count > 0 )
         OnLinkRemoved(link);
      knownLinks.Remove(link);
      needTopicRebuild = true;

      return count > 0;
   }

   public bool AttachSnapshot([NotNull] Snapshot snapshot)
   {
      Contract.Requires(snapshot != null);

      // A snapshot whose Id is already tracked is rejected, even if its data differs.
      if ( snapshotsById.ContainsKey(snapshot.Id) )
         return false;


      if ( snapshot.PrimaryUri != null )
      {
         Snapshot[] existingSnapshotsForUri = snapshots[snapshot.PrimaryUri].ToArray();
         if ( existingSnapshotsForUri.Length > 0 )
         {
            foreach ( Snapshot existingSnapshot in existingSnapshotsForUri )
            {
               // A manual snapshot replaces an auto-recorded duplicate. An auto-recorded one is
               // rejected if any duplicate exists. A manual snapshot beside a manual duplicate is
               // kept alongside it.
               if ( IsDuplicateSnapshot(snapshot, existingSnapshot) )
               {
                  // The loop goes on after the removal, so one manual snapshot can replace several
                  // auto-recorded duplicates.
                  if ( !snapshot.IsAutoRecorded && existingSnapshot.IsAutoRecorded )
                  {
                     RemoveSnapshot(existingSnapshot);
                  }
                  else if ( snapshot.IsAutoRecorded )
                  {
                     return false;
                  }
               }
            }
         }
      }
      needTopicRebuild = true;
      graph.AddVertex(snapshot);
      snapshotsById.Add(snapshot.Id, snapshot);

      if ( snapshot.PrimaryUri != null )
      {
         foreach ( Locator locator in snapshot.Locators )
         {
            snapshots.Add(locator.Uri, snapshot);
            foreach ( Link link in links[locator.Uri] )
            {
               // Adds edges only between pairs that involve the new snapshot.
               AddLinkToGraphIfConnected(link, snapshot);
            }
         }

         OnSnapshotAdded(snapshot);
      }

      return true;
   }

   public void AttachLink([NotNull] Link link)
   {
      Contract.Requires(link != null);

      if ( knownLinks.Contains(link) )
         return;

      links.Add(link.SourceUri, link);
      links.Add(link.TargetUri, link);

      AddLinkToGraphIfConnected(link);
      knownLinks.Add(link);
   }

   /// <summary>
   /// Recomputes topics from connected components, only when the graph has changed since the last
   /// run. Larger components choose first, and each reuses the most common existing topic among its
   /// members that no larger component has taken. Example: components of 5 and 3 snapshots that
   /// mostly carry topic T; the 5-group keeps T, and the 3-group takes its next most common topic
   /// or a new one.
   /// </summary>
   public void EnsureTopicsUpdated()
   {
      if ( !needTopicRebuild )
         return;

      var componentPerVertex = new Dictionary<Snapshot, int>();
      graph.ConnectedComponents(componentPerVertex);
      IOrderedEnumerable<IGrouping<int, Snapshot>> topicGroups = componentPerVertex.ToLookup(p => p.Value, p => p.Key).ToArray().OrderByDescending(e => e.Count());

      var assignedTopics = new HashSet<Topic>();
      foreach ( IGrouping<int, Snapshot> snapshotGroup in topicGroups )
      {
         var snapshotList = snapshotGroup.ToList();
         Topic topic = null;
         // A single snapshot forms no topic; its Topic is set to null below.
         if ( snapshotList.Count > 1 )
         {
            topic = snapshotList.Where(s => s.Topic != null)
               .GroupBy(s => s.Topic)
               .OrderByDescending(g => g.Count())
               .Select(g => g.Key)
               .FirstOrDefault(t => !assignedTopics.Contains(t));

            if ( topic == null )
            {
               topic = new Topic();
               Log.Trace("New topic detected with {0} snapshots", snapshotList.Count);
            }
            assignedTopics.Add(topic);
         }

         foreach ( Snapshot snapshot in snapshotList )
         {
            if ( snapshot.Topic != topic )
            {
               Log.Trace("Changing snapshot '{0}' topic from '{1}' to '{2}'", snapshot, snapshot.Topic, topic);
               snapshot.Topic = topic;
            }
            // Called for every snapshot, changed or not, so each locator URI's state ends up
            // pointing at the current topic.
            OnSnapshotTopicChanging(snapshot, topic);
         }
         if ( topic != null )
            topic.Snapshots = snapshotList;
      }

      needTopicRebuild = false;
   }

   public WorkingState GetWorkingState()
   {
      // Refreshes topics first so the returned state includes topic reassignments caused by
      // pending changes.
      EnsureTopicsUpdated();

      return workingState;
   }


   /// <summary>
   /// Matches any locator URI stored for a snapshot.
   /// </summary>
   public bool ContainsSnapshot(Uri primaryUri)
   {
      return snapshots.Contains(primaryUri) && snapshots[primaryUri].Any();
   }

   /// <summary>
   /// Clearing Removed before adding to Existing means a snapshot that is removed and then re-added
   /// ends up listed only as existing.
   /// </summary>
   private void OnSnapshotAdded(Snapshot snapshot)
   {
      foreach ( Locator locator in snapshot.Locators )
      {
         EntityState<Snapshot> snapshotState = GetUriState(locator.Uri).Snapshots;
         snapshotState.Removed.Remove(snapshot);
         snapshotState.Existing.Add(snapshot);
      }
   }

   private void OnSnapshotRemoved(Snapshot snapshot)
   {
      foreach ( Locator locator in snapshot.Locators )
      {
         EntityState<Snapshot> snapshotState = GetUriState(locator.Uri).Snapshots;
         snapshotState.Removed.Add(snapshot);
         snapshotState.Existing.Remove(snapshot);
      }
   }

   /// <summary>
   /// When a URI's topic changes, the old topic is recorded in RemovedTopics; a change from null
   /// records nothing.
   /// </summary>
   private void OnSnapshotTopicChanging(Snapshot snapshot, Topic newTopic)
   {
      foreach ( Locator locator in snapshot.Locators )
      {
         UriRelatedState state = GetUriState(locator.Uri);
         if ( state.Topic != newTopic )
         {
            if ( state.Topic != null )
               state.RemovedTopics.Add(state.Topic);
            state.Topic = newTopic;
         }
      }
   }

   /// <summary>
   /// Called once per edge created, so a link joining several snapshot pairs passes through here
   /// more than once.
   /// </summary>
   private void OnLinkAdded(Link link)
   {
      EntityState<Link> sourceLinkState = GetUriState(link.SourceUri).TopicLinks;
      sourceLinkState.Removed.Remove(link);
      sourceLinkState.Existing.Add(link);

      EntityState<Link> targetLinkState = GetUriState(link.TargetUri).TopicLinks;
      targetLinkState.Removed.Remove(link);
      targetLinkState.Existing.Add(link);
   }

   private void OnLinkRemoved(Link link)
   {
      EntityState<Link> sourceLinkState = GetUriState(link.SourceUri).TopicLinks;
      sourceLinkState.Removed.Add(link);
      sourceLinkState.Existing.Remove(link);

      EntityState<Link> targetLinkState = GetUriState(link.TargetUri).TopicLinks;
      targetLinkState.Removed.Add(link);
      targetLinkState.Existing.Remove(link);
   }

   /// <summary>
   /// True for a manual snapshot that has a topic. An auto-recorded snapshot qualifies only if a
   /// manually recorded snapshot in its topic is within maxDistanceToPinned edges. Snapshots
   /// without a topic never qualify.
   /// </summary>
   private bool IsNearManuallyRecordedSnapshotInTopic([NotNull] Snapshot snapshot)
   {
      Contract.Requires(snapshot != null);

      if ( snapshot.PrimaryUri == null )
         return false;
      if ( !snapshotsById.ContainsKey(snapshot.Id) )
         return false;

      EnsureTopicsUpdated();

      if ( snapshot.Topic != null )
      {
         if ( !snapshot.IsAutoRecorded )
            return true;

         Snapshot[] manuallyRecordedSnapshotsInTopic = snapshot.Topic.Snapshots.Where(s => !s.IsAutoRecorded).ToArray();
         if ( manuallyRecordedSnapshotsInTopic.Any() )
         {
            // Every edge weighs 1.0, so the path's edge count is its hop distance. Example: auto
            // snapshot A links to B, and B links to manual snapshot M; the distance is 2, which is
            // within 4.
            TryFunc<Snapshot, IEnumerable<TaggedEdge<Snapshot, Link>>> tryGetPath = graph.ShortestPathsDijkstra(e => 1.0, snapshot);
            foreach ( Snapshot manuallyRecordedSnapshotInTopic in manuallyRecordedSnapshotsInTopic )
            {
               IEnumerable<TaggedEdge<Snapshot, Link>> edges;
               if ( tryGetPath(manuallyRecordedSnapshotInTopic, out edges) )
               {
                  int distance = edges.Count();
                  Log.Trace("Distance from '{0}' to manually recorded '{1}' is {2}", snapshot, manuallyRecordedSnapshotInTopic, distance);
                  if ( distance <= maxDistanceToPinned )
                     return true;
               }
            }
         }
      }
      return false;
   }

   private bool IsDuplicateSnapshot(Snapshot newSnapshot, Snapshot existingSnapshot)
   {
      // Only the new snapshot's date minus the existing one's is checked, so an existing snapshot
      // created later than the new one always counts as a duplicate.
      if ( newSnapshot.CreationInfo.Date - existingSnapshot.CreationInfo.Date <= maxBrowsingDelay )
         return true;

      return false;
   }

   /// <summary>
   /// When onlyForSnapshot is given, only pairs that include that snapshot are added. This lets a
   /// new snapshot get its edges without repeating edges that already exist.
   /// </summary>
   private void AddLinkToGraphIfConnected([NotNull] Link link, Snapshot onlyForSnapshot = null)
   {
      foreach ( Snapshot sourceSnapshot in snapshots[link.SourceUri] )
      {
         foreach ( Snapshot targetSnapshot in snapshots[link.TargetUri] )
         {
            // Example: source at 10:00 and target at 10:05 with a 10-minute delay gives an edge. A
            // target at 9:55 (negative gap) or at 10:15 gets none.
            TimeSpan timeDifference = targetSnapshot.CreationInfo.Date - sourceSnapshot.CreationInfo.Date;
            if ( timeDifference < TimeSpan.Zero )
               continue;
            if ( timeDifference > maxBrowsingDelay )
               continue;

            if ( onlyForSnapshot != null && (targetSnapshot != onlyForSnapshot && sourceSnapshot != onlyForSnapshot) )
               continue;

            graph.AddEdge(new TaggedEdge<Snapshot, Link>(sourceSnapshot, targetSnapshot, link));
            OnLinkAdded(link);
            needTopicRebuild = true;
         }
      }
   }

   [NotNull]
   private UriRelatedState GetUriState(Uri uri)
   {
      // Creates the per-URI state on first use, so callers never receive null.
      return workingState.UriStates.GetOrCreate(uri);
   }


   private static readonly Logger Log = LogManager.GetCurrentClassLogger();
}
}
