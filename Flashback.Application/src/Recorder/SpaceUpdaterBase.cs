/*
 * Turns a recorder's current heap state into database edits for one space, and remembers what that
 * space now holds. ApplyChanges clones the heap state and compares it per URI against the tracked
 * space state via GetChanges. It writes the resulting link, snapshot and topic edits and topic
 * reassignments in one data context, copies snapshot content files from ContentSourceSpace's
 * store, and then asks the subclass for the next space state. WorkingState maps each URI to a
 * UriRelatedState, whose EntityState sets split snapshots and links into existing and removed
 * ones. The spaceState field is the only state kept between calls, so each call diffs against what
 * the previous call stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Entities.DataContext;

namespace Flashback.Application.Recorder
{
    public abstract class SpaceUpdaterBase : ISpaceUpdater
    {
        /// <summary>
        /// Starts empty. With the base GetTrackedUriStates, an empty state yields no changes and
        /// the early return keeps it empty; it grows only when a subclass returns tracked entries
        /// or IgnoreChanges is true.
        /// </summary>
        private WorkingState spaceState = new WorkingState();

        protected SpaceUpdaterBase(ISpace space)
        {
            this.Space = space;
        }

        /// <summary>
        /// When true, ApplyChanges writes nothing to the data context but still replaces spaceState
        /// with the subclass's new state.
        /// </summary>
        protected virtual bool IgnoreChanges => false;

        public ISpace Space { get; }

        /// <summary>
        /// The space whose store the content of added snapshots is copied from into the space's
        /// own store: History, whose store reads its own and every other open space's.
        /// </summary>
        public ISpace ContentSourceSpace { get; set; }

        public void ApplyChanges(WorkingState heapState)
        {
            var clonedHeapState = heapState.CloneWithoutTopicContents();
            // Only URIs in this dictionary are compared, and the same dictionary is handed to
            // GetNewWorkingState afterwards.
            var trackedUriStates = this.GetTrackedUriStates(clonedHeapState, spaceState);

            if (!this.IgnoreChanges)
            {
                SpaceChanges changes = GetChanges(clonedHeapState, trackedUriStates);

                if (!changes.HasAny)
                {
                    // Returning here also skips the assignment below, so the stored space state is
                    // kept unchanged when nothing differs.
                    return;
                }

                using (SpaceDataContext dataContext = this.Space.GetReadWriteDataContext())
                {
                    dataContext.Links.AddIfNotExist(changes.Links.Added, l => l.Key);
                    dataContext.Links.RemoveExisting(changes.Links.Deleted, l => l.Key);

                    dataContext.Snapshots.AddRange(changes.Snapshots.Added);
                    // The Where delegate is bound to ContentSourceSpace.DataStore when this line
                    // runs, so ContentSourceSpace must be set whenever there are changes, even
                    // with no added snapshots. Hashes with no file in the source store are
                    // skipped, and each save is waited on synchronously.
                    foreach (var hash in changes.Snapshots.Added.SelectMany(s => s.GetDataHashes()).Where(this.ContentSourceSpace.DataStore.FileWithHashExists))
                    {
                        using (var stream = this.ContentSourceSpace.DataStore.OpenReadOnlyFileByHash(hash, out var extension))
                        {
                            this.Space.DataStore.SaveFileAsync(stream, extension, CancellationToken.None).Wait();
                        }
                    }
                    dataContext.Snapshots.RemoveExisting(changes.Snapshots.Deleted, s => s.Id);

                    // Loads the stored rows of the modified snapshots by Id and pairs them with
                    // the in-memory ones by Id. A modified snapshot with no stored row drops out
                    // of the inner join. Copying TopicId onto the loaded entities is what lets
                    // SaveChanges persist the relinking.
                    foreach (var snapshotPair in dataContext.Snapshots.GetFromDb(changes.Snapshots.Modified, s => s.Id).ToArray().Join(changes.Snapshots.Modified, s => s.Id, s => s.Id, (ds, ms) => new { DbSnapshot = ds, MemSnapshot = ms }).ToArray())
                    {
                        snapshotPair.DbSnapshot.TopicId = snapshotPair.MemSnapshot.TopicId;
                    }

                    dataContext.Topics.AddIfNotExist(changes.Topics.Added, t => t.Id);

                    dataContext.SaveChanges();
                }
            }

            // Runs only after a successful save, or directly when IgnoreChanges is true.
            this.spaceState = GetNewWorkingState(this.spaceState, clonedHeapState, trackedUriStates);
        }
        

        /// <summary>
        /// Unlike ApplyChanges, the given heap state is used without cloning. The diff still sets
        /// Topic on the snapshots held in the tracked space state.
        /// </summary>
        public SpaceChanges GetChanges(WorkingState heapState)
        {
            var trackedUriStates = this.GetTrackedUriStates(heapState, spaceState);
            return this.GetChanges(heapState, trackedUriStates);
        }

        private SpaceChanges GetChanges(WorkingState heapState, Dictionary<Uri, UriRelatedState> uriRelatedStates)
        {
            var changes = new SpaceChanges();

            var oldLinkedTopics = new HashSet<Topic>();
            var addedTopics = new HashSet<Topic>();
            var removedTopics = new HashSet<Topic>();
            var addedSnapshots = new HashSet<Snapshot>();
            var removedSnapshots = new HashSet<Snapshot>();
            var savedSnapshots = new HashSet<Snapshot>();
            var modifiedSnapshots = new HashSet<Snapshot>();
            var addedLinks = new HashSet<Link>();
            var savedLinks = new HashSet<Link>();
            var removedLinks = new HashSet<Link>();


            foreach (var uriAndState in uriRelatedStates)
            {
                var uri = uriAndState.Key;
                var uriState = uriAndState.Value;

                // This is the heap (current) state for the URI, and uriState is the saved space
                // state. Tracked URIs missing from the heap are skipped.
                var heapUriState = heapState.UriStates.GetValueOrDefault(uri);

                if (heapUriState != null)
                {
                    // Topics already linked in the space state are collected so they are excluded
                    // from Topics.Added below.
                    if(uriState.Topic != null)
                        oldLinkedTopics.Add(uriState.Topic);

                    // Four cases: a topic gained, a topic lost, a topic swapped, or the same
                    // non-null topic kept. The first three rewrite Topic on every existing
                    // space-state snapshot of the URI and mark it modified.
                    if (uriState.Topic == null && heapUriState.Topic != null)
                    {
                        addedTopics.Add(heapUriState.Topic);
                        foreach(var snapshot in uriState.Snapshots.Existing)
                        {
                            snapshot.Topic = heapUriState.Topic;
                            modifiedSnapshots.Add(snapshot);
                        }
                    }
                    else if (uriState.Topic != null && heapUriState.Topic == null)
                    {
                        removedTopics.Add(uriState.Topic);
                        foreach (var snapshot in uriState.Snapshots.Existing)
                        {
                            snapshot.Topic = null;
                            modifiedSnapshots.Add(snapshot);
                        }
                    }
                    else if (uriState.Topic != heapUriState.Topic)
                    {
                        addedTopics.Add(heapUriState.Topic);
                        removedTopics.Add(uriState.Topic);
                        foreach (var snapshot in uriState.Snapshots.Existing)
                        {
                            snapshot.Topic = heapUriState.Topic;
                            modifiedSnapshots.Add(snapshot);
                        }
                    }
                    else if (uriState.Topic != null)
                    {
                        // Listing an unchanged topic as added stops another URI's unlinking of it
                        // from becoming a deletion, while oldLinkedTopics still keeps it out of
                        // Topics.Added.
                        addedTopics.Add(uriState.Topic);
                    }
                    //Snapshots

                    var addedSnaps = heapUriState.Snapshots.Existing.Except(uriState.Snapshots.Existing).ToArray();
                    // Only snapshots the heap explicitly lists as removed and the space still
                    // holds are deleted; a snapshot merely missing from the heap stays.
                    var removedSnaps = uriState.Snapshots.Existing.Intersect(heapUriState.Snapshots.Removed).ToArray();
                    
                    var existingSnaps = uriState.Snapshots.Existing;
                    addedSnapshots.AddRange(addedSnaps);
                    removedSnapshots.AddRange(removedSnaps);
                    savedSnapshots.AddRange(existingSnaps);

                    //Links

                    var addedTopicLinks = heapUriState.TopicLinks.Existing.Except(uriState.TopicLinks.Existing).ToArray();
                    var removedTopicLinks = uriState.TopicLinks.Existing.Intersect(heapUriState.TopicLinks.Removed).ToArray();

                    var existingTopicLinks = uriState.TopicLinks.Existing;
                    addedLinks.AddRange(addedTopicLinks);
                    removedLinks.AddRange(removedTopicLinks);
                    savedLinks.AddRange(existingTopicLinks);
                }
            }

            // Example: URI u1 keeps topic T and URI u2 drops T. Then removedTopics = {T},
            // addedTopics = {T} and oldLinkedTopics = {T}, so T is neither added nor deleted.
            changes.Topics = new Changes<Topic> {Added = addedTopics.Except(oldLinkedTopics).ToArray(), Deleted = removedTopics.Except(addedTopics).ToArray()};
            // Subtracting savedSnapshots, the space's existing snapshots across all URIs, means a
            // snapshot that moves from one URI to another is not re-added. A snapshot removed
            // under one URI but added under another is not deleted.
            changes.Snapshots = new Changes<Snapshot> {Added = addedSnapshots.Except(savedSnapshots).ToArray(), Deleted = removedSnapshots.Except(addedSnapshots).ToArray(), Modified = modifiedSnapshots.ToArray()};
            changes.Links = new Changes<Link> {Added = addedLinks.Except(savedLinks).ToArray(), Deleted = removedLinks.Except(addedLinks).ToArray()};
            return changes;
        }

        /// <summary>
        /// Default tracks exactly the URIs already in the space state and returns that same
        /// dictionary instance.
        /// </summary>
        protected virtual Dictionary<Uri, UriRelatedState> GetTrackedUriStates(WorkingState clonedHeapState, WorkingState spaceState)
        {
            return spaceState.UriStates;
        }

        protected abstract WorkingState GetNewWorkingState(WorkingState oldSpaceState, WorkingState heapState, Dictionary<Uri, UriRelatedState> newUriRelatedStates);
    }

    /// <summary>
    /// Class that holds a Dictionary that sorts the states by <see cref="Uri"/>
    /// </summary>
    public class WorkingState
    {
        public WorkingState()
        {
            this.UriStates = new Dictionary<Uri, UriRelatedState>();
        }

        public WorkingState(Dictionary<Uri, UriRelatedState> uriStates)
        {
            // Keeps the given dictionary itself rather than a copy.
            this.UriStates = uriStates;
        }

        public Dictionary<Uri, UriRelatedState> UriStates { get; }
        /// <summary>
        /// Builds new dictionaries and a new UriRelatedState per key, so adding or removing entries
        /// on the clone leaves this state's collections untouched.
        /// </summary>
        public WorkingState CloneWithoutTopicContents()
        {
            var clone = new WorkingState();

            foreach (var uriAndState in this.UriStates)
            {
                clone.UriStates[uriAndState.Key] = uriAndState.Value.CloneWithoutTopicContents();
            }

            return clone;
        }
    }


    public class UriRelatedState
    {
        public UriRelatedState()
        {
            this.Snapshots = new EntityState<Snapshot>();
            this.RemovedTopics = new HashSet<Topic>();
            this.TopicLinks = new EntityState<Link>();
        }

        /// <summary>
        /// Snapshots assigned to this URI
        /// </summary>
        public EntityState<Snapshot> Snapshots { get; }

        public Topic Topic { get; set; }
        public HashSet<Topic> RemovedTopics { get; }

        /// <summary>
        /// Links to either existing or new topics
        /// </summary>
        public EntityState<Link> TopicLinks { get; }

        /// <summary>
        /// Fills fresh sets through the entities' clone methods: snapshots via CloneWithoutTopic,
        /// links via Clone, and the topic and removed topics via CloneWithoutSnapshots; a null
        /// Topic stays null.
        /// </summary>
        public UriRelatedState CloneWithoutTopicContents()
        {
            var clone = new UriRelatedState();
            clone.Snapshots.Existing.AddRange(this.Snapshots.Existing.Select(s => s.CloneWithoutTopic()));
            clone.Snapshots.Removed.AddRange(this.Snapshots.Removed.Select(s => s.CloneWithoutTopic()));
            clone.TopicLinks.Existing.AddRange(this.TopicLinks.Existing.Select(l => l.Clone()));
            clone.TopicLinks.Removed.AddRange(this.TopicLinks.Removed.Select(l => l.Clone()));
            clone.Topic = this.Topic?.CloneWithoutSnapshots();
            clone.RemovedTopics.AddRange(this.RemovedTopics.Select(s => s.CloneWithoutSnapshots()));
            return clone;
        }
    }

    /// <summary>
    /// Existing and Removed are get-only but mutable sets; GetChanges diffs Existing between space
    /// and heap, and takes deletions only from the heap's Removed.
    /// </summary>
    public class EntityState<T>
    {
        public EntityState()
        {
            this.Existing = new HashSet<T>();
            this.Removed = new HashSet<T>();
        }

        public HashSet<T> Existing { get; }
        public HashSet<T> Removed { get; }
    }
}
