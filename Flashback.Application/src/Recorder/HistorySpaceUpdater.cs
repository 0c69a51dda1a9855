/*
 * Supplies the recorder's update rules for history recording: every URI in the heap state is
 * tracked, the heap state becomes the new working state as a whole, and the history setting, read
 * on each check, can switch updates off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flashback.Common;

namespace Flashback.Application.Recorder
{
    public class HistorySpaceUpdater : SpaceUpdaterBase
    {
        private readonly IConfigurationManager configurationManager;

        public HistorySpaceUpdater(ISpace space, IConfigurationManager configurationManager) : base(space)
        {
            this.configurationManager = configurationManager;
        }

        protected override bool IgnoreChanges
        {
            // Settings are fetched on every read, so turning RecordHistory off takes effect at the
            // next update without rebuilding this object.
            get { return !configurationManager.GetOrCreateSettings<HistoryRecordingSettings>().RecordHistory; }
        }

        protected override WorkingState GetNewWorkingState(WorkingState oldSpaceState, WorkingState heapState, Dictionary<Uri, UriRelatedState> uriRelatedStates)
        {
            return heapState;
        }

        protected override Dictionary<Uri, UriRelatedState> GetTrackedUriStates(WorkingState clonedHeapState, WorkingState spaceState)
        {
            var orgUriStates = base.GetTrackedUriStates(clonedHeapState, spaceState);
            var newUriStates = new Dictionary<Uri, UriRelatedState>(orgUriStates);

            // Heap URIs missing from the base result get an empty UriRelatedState, while entries
            // the base already supplied are kept as they are.
            foreach (var uri in clonedHeapState.UriStates.Select(l => l.Key))
            {
                if (!newUriStates.ContainsKey(uri))
                {
                    newUriStates[uri] = new UriRelatedState();
                }
            }

            return newUriStates;
        }
    }
}
