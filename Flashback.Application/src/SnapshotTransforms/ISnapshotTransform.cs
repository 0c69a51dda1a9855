/*
 * Changes a snapshot and its links in place, since nothing is returned.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application.SnapshotTransforms
{
	public interface ISnapshotTransform
	{
		void Transform(SnapshotWithLinks snapshot);
	}
}
