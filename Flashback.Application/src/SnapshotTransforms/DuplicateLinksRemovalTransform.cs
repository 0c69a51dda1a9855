/*
 * Removes repeated links that join the same source and target URIs.
 */
namespace Flashback.Application.SnapshotTransforms;

using System.Linq;
using Entities.DataContext;
using Flashback.Common;

public class DuplicateLinksRemovalTransform : ISnapshotTransform
{
    public void Transform(SnapshotWithLinks snapshot)
    {
        if (snapshot.Links != null)
        {
            // OrderBy is stable and puts explicit links (IsImplicit false) ahead of implicit ones
            // before the links are deduplicated by source and target.
            snapshot.Links = snapshot.Links.OrderBy(l => l.IsImplicit)
                               .Distinct(l => new { Source = l.SourceUri, Target = l.TargetUri })
                               .ToList();
        }
    }
}
