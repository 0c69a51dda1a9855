/*
 * Deletes links whose source or target URI hash belongs only to snapshots being deleted in this
 * change set. It takes the deleted snapshots from the change tracker and collects their locator
 * hashes. It then drops every hash still carried by a remaining snapshot and removes the links
 * that touch the hashes left over. Returns true only when links were removed.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.SpaceDataContextTransforms
{
    public class UnusedLinkDeletionTransform : ISpaceDataContextTransform
    {
        public bool Process(Spaces.SpaceDataContext dataContext)
        {
            // Only snapshots already marked Deleted in the tracker count here.
            Snapshot[] deletedSnapshots = dataContext.ChangeTracker
                                                     .Entries<Snapshot>()
                                                     .Where(e => e.State == EntityState.Deleted)
                                                     .Select(e => e.Entity)
                                                     .ToArray();

            if (deletedSnapshots.Any())
            {
                Guid[] deletedSnapshotIds = deletedSnapshots.Select(l => l.Id).ToArray();

                // Queried through the set, where the deleted snapshots still exist until saving,
                // to reach their locators; Distinct collapses hashes that several deleted
                // snapshots share.
                string[] deletedSnapshotUriHashes = dataContext.Snapshots.Where(s => deletedSnapshotIds.Contains(s.Id))
                                                               .SelectMany(s => s.Locators)
                                                               .Select(l => l.UriHash)
                                                               .Distinct()
                                                               .ToArray();

                // a link is considered as "in use" if it is referenced by at least one other snapshot
                string[] remainingSnapshotsUriHashes = dataContext.Snapshots
                                                                  .Where(s => !deletedSnapshotIds.Contains(s.Id))
                                                                  .Where(
                                                                      s =>
                                                                      s.Locators.Any(
                                                                          loc =>
                                                                          deletedSnapshotUriHashes.Contains(
                                                                              loc.UriHash)))
                                                                  .SelectMany(s => s.Locators)
                                                                  .Select(l => l.UriHash)
                                                                  .ToArray();

                // Example: the deleted snapshots carry hashes A and B, and a surviving snapshot
                // carries B and C; the remaining hashes are B and C, so only A is unused.
                string[] unusedLocators = deletedSnapshotUriHashes.Except(remainingSnapshotsUriHashes).ToArray();

                // If no hash is unused, nothing matches. The query is lazy, so Any and RemoveRange
                // each evaluate it.
                IQueryable<Link> linksToDelete = dataContext.Links.Where(link => unusedLocators.Contains(link.SourceUriHash) || unusedLocators.Contains(link.TargetUriHash));
                if (linksToDelete.Any())
                {
                    dataContext.Links.RemoveRange(linksToDelete);
                    return true;
                }
            }

            return false;
        }
    }
}
