/*
 * Restores a saved snapshot in a space; CanRestore tells callers whether Restore applies.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application.Restorers
{
	public interface ISavedSnapshotRestorer
	{
		bool CanRestore(Snapshot snapshot, ISpace space);
		void Restore(Snapshot snapshot, ISpace space);
	}
}
