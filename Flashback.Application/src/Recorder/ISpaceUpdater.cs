/*
 * Applies a working state's changes to the space it exposes.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Flashback.Common;
using Flashback.Entities.Old;
using Flashback.Entities;

namespace Flashback.Application.Recorder
{
	public interface ISpaceUpdater
	{
		ISpace Space { get;  }
		void ApplyChanges(WorkingState heapState);
	}
}
