/*
 * Stamps every added or modified change-trackable entity with the current UTC time as its last
 * change, and gives it a creation stamp if it has none; reports whether anything was stamped.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Flashback.Application.Spaces;
using Flashback.Entities.DataContext;

namespace Flashback.Application.SpaceDataContextTransforms
{
    public class RevisionSetterTransform : ISpaceDataContextTransform
    {
        public bool Process(SpaceDataContext dataContext)
        {
            bool changesMade = false;

            var items = dataContext.ChangeTracker
                .Entries()
                .Where(e => e.Entity is IChangeTrackable &&
                            (e.State == EntityState.Modified || e.State == EntityState.Added))
                .Select(e => (IChangeTrackable) e.Entity);

            // All items in this pass share one last-change instance, and creation uses a separate
            // one, so the two stamps never share an object.
            var lastChangeInfo = new ChangeInfo {Date = DateTime.UtcNow};
            var creationInfo = new ChangeInfo {Date = DateTime.UtcNow};
            foreach (IChangeTrackable item in items)
            {
                item.LastChangeInfo = lastChangeInfo;

                // Only entities without creation info get one, so modifying an entity keeps its
                // original creation data.
                if (item.CreationInfo == null)
                {
                    item.CreationInfo = creationInfo;
                }

                changesMade = true;
            }

            return changesMade;
        }
    }
}
