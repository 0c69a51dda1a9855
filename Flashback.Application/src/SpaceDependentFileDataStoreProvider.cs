/*
 * Gives out the file data store of the space manager's current capture target, reading it on each
 * call, so a later change of the target takes effect without re-creating this provider.
 */
using System.Diagnostics.Contracts;
using Flashback.Common;

namespace Flashback.Application
{
	public class SpaceDependentFileDataStoreProvider : IFileDataStoreProvider
	{
		private readonly ISpaceManager spaceManager;

		public SpaceDependentFileDataStoreProvider(ISpaceManager spaceManager)
		{
			this.spaceManager = spaceManager;
		}

		public IFileDataStore GetActiveDataStore()
		{
			return this.spaceManager.CaptureTargetSpace.DataStore;
		}
	}
}
