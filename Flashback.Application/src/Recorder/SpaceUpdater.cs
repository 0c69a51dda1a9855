/*
 * Decides which URIs the recorder tracks and what the space's working state becomes. Tracking
 * starts from the base selection, then adds the locator URIs of snapshots registered through
 * AddForceSavedSnapshot, and widens each topic to all of its URIs once one of them is tracked.
 * GetNewWorkingState then keeps only those tracked URIs that are still present in the heap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flashback.Common;
using Flashback.Entities.DataContext;

namespace Flashback.Application.Recorder
{
    public class SpaceUpdater : SpaceUpdaterBase
    {
        /// <summary>
        /// Holds force-saved snapshots whose URIs must stay tracked; RemoveForceSavedSnapshot
        /// replaces it with a filtered copy, so the field is reassigned rather than edited in
        /// place.
        /// </summary>
        private CircularBuffer<Snapshot> forceSaveSnapshots = new CircularBuffer<Snapshot>(10, true);

        public SpaceUpdater(ISpace space) : base(space)
        {
        }

        public void AddForceSavedSnapshot(Snapshot snapshot)
        {
            forceSaveSnapshots.Put(snapshot);
        }

        public void RemoveForceSavedSnapshot(Snapshot snapshot)
        {
            if (forceSaveSnapshots.Any(s => s == snapshot))
            {
                forceSaveSnapshots = forceSaveSnapshots.CopyWhere(s=>s != snapshot);
            }
        }

        protected override WorkingState GetNewWorkingState(WorkingState oldSpaceState, WorkingState heapState, Dictionary<Uri, UriRelatedState> newRelatedStates)
        {
            // Tracked URIs absent from the heap are dropped, and values come from the heap rather
            // than the tracked map: tracked {a, b} with heap {a, c} yields {a: heap[a]}.
            return new WorkingState(
                newRelatedStates
                    .Where(kvp => heapState.UriStates.ContainsKey(kvp.Key))
                    .Select(kvp => new KeyValuePair<Uri, UriRelatedState>(kvp.Key, heapState.UriStates[kvp.Key]))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                );
        }

        /// <summary>
        /// Creates a list of states that the recorder should track.
        /// </summary>
        protected override Dictionary<Uri, UriRelatedState> GetTrackedUriStates(WorkingState clonedHeapState, WorkingState spaceState)
        {
            var orgUriStates = base.GetTrackedUriStates(clonedHeapState, spaceState);
            var copyUriStates = new Dictionary<Uri, UriRelatedState>(orgUriStates);

            foreach (var snapshot in forceSaveSnapshots)
            {
                foreach (var uri in snapshot.Locators.Select(l => l.Uri))
                {
                    if (!copyUriStates.ContainsKey(uri))
                    {
                        copyUriStates[uri] = new UriRelatedState();
                    }
                }
            }

            // Heap states with a null Topic cannot be grouped and are skipped here.
            var topicLookup = clonedHeapState
                .UriStates
                .Where(kvp => kvp.Value.Topic != null)
                .ToLookup(kvp => kvp.Value.Topic, kvp => kvp);

            var topics = topicLookup.
                Select(g => new { g.Key, States = g.ToDictionary(s => s.Key, s => s.Value) });

            // If a uri on a topic is tracked add the other ones to the list, it will help get snapshot grouping
            foreach (var topic in topics)
            {
                // Example: topic T holds a, b and c, and only b is tracked; finding b adds a and c
                // with empty states, and the break ends the scan because the whole topic is now
                // tracked.
                foreach (var state in topic.States)
                {
                    if (copyUriStates.ContainsKey(state.Key))
                    {
                        foreach (var state2 in topic.States)
                        {
                            if (!copyUriStates.ContainsKey(state2.Key))
                            {
                                copyUriStates[state2.Key] = new UriRelatedState();
                            }
                        }
                        break;
                    }

                }
            }
            return copyUriStates;
        }
    }
}
