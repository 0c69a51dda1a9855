/*
 * Adds a tombstone for every IEntity the change tracker marks as deleted, so the deletion is
 * recorded after the entity row is gone; reports whether any were added.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Flashback.Application.Spaces;
using Flashback.Entities.DataContext;

namespace Flashback.Application.SpaceDataContextTransforms
{
    public class ThombstoneAdderTransform : ISpaceDataContextTransform
    {
        public bool Process(SpaceDataContext dataContext)
        {
            bool changesMade = false;

            var items = dataContext.ChangeTracker
                .Entries()
                .Where(e => e.Entity is IEntity && e.State == EntityState.Deleted)
                .Select(e => (IEntity) e.Entity);

            // One stamp shared by all tombstones in this pass.
            var deletionInfo = new ChangeInfo {Date = DateTime.UtcNow};
            foreach (IEntity item in items)
            {
                // The tombstone keeps only the deleted item's Id and the deletion stamp.
                dataContext.Tombstones.Add(new Tombstone
                {
                    DeletionInfo = deletionInfo,
                    ItemId = item.Id
                });
                changesMade = true;
            }

            return changesMade;
        }
    }
}
