/*
 * Service exposing a stream of information about the active snapshot.
 */
using Flashback.Common;
using System;

namespace Flashback.Application
{
	public interface IActiveSnapshotInfoProvider : IService
	{
		IObservable<ActiveSnapshotInfo> ActiveSnapshotInfoObservable { get; }
	}
}
