/*
 * Trims a space's snapshots once their count reaches the cleanup threshold, keeping the newest by
 * revision and queuing the rest for removal. Because it trims down to the lower target, cleanup
 * does not rerun on every later change.
 */
using System.Diagnostics.Contracts;
using System.Linq;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Entities.DataContext;
using NLog;

namespace Flashback.Application.SpaceDataContextTransforms
{
    public class OldSnapshotDeletionTransform : ISpaceDataContextTransform
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly int cleanupThreshold;
        private readonly int targetSnapshotCount;

        public OldSnapshotDeletionTransform(int targetSnapshotCount, int cleanupThreshold)
        {
            // With equal values, cleanup runs whenever the count reaches that value.
            Contract.Requires(targetSnapshotCount <= cleanupThreshold);
             
            this.targetSnapshotCount = targetSnapshotCount;
            this.cleanupThreshold = cleanupThreshold;
        }

        public bool Process(SpaceDataContext dataContext)
        {
            // Returns true only when removals were queued.
            if (dataContext.Snapshots.Count() >= cleanupThreshold)
            {
                // Example: with target 100 and threshold 150, the 150 snapshots are sorted newest
                // revision first, and the 50 oldest are selected.
                Snapshot[] snapshotsToRemove = dataContext.Snapshots
                    .OrderByDescending(s => s.LastChangeInfo.Revision)
                    .Skip(targetSnapshotCount)
                    .ToArray();

                Log.Debug("Cleaning up {0} temp snapshots", snapshotsToRemove.Length);
                // The removals become Deleted entries in the change tracker, and transforms that
                // read the tracker see them.
                dataContext.Snapshots.RemoveRange(snapshotsToRemove);
                return snapshotsToRemove.Length > 0;
            }

            return false;
        }
    }
}
