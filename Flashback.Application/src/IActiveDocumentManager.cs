/*
 * Service that tracks the active application and its active snapshot, which may be null. It
 * publishes streams for watched documents, snapshot changes, retrieval failures and application
 * switches. GetSnapshot returns a cancellable capture plan for a data store and can optionally
 * start the capture.
 */
using Flashback.Common;
using Flashback.Contexts;
using Flashback.Contexts.Applications;
using Flashback.Entities.DataContext;
using JetBrains.Annotations;
using System;
using System.Reactive;
using System.Threading;

namespace Flashback.Application
{
	public interface IActiveDocumentManager : IService
	{
		IActiveApplicationManager ActiveApplicationManager { get; }
		[CanBeNull]
		Snapshot ActiveSnapshot { get; }

		IObservable<SnapshotWithLinks> DocumentIsWatchedByUserObservable { get; }
		IObservable<SnapshotWithLinks> ActiveSnapshotObservable { get; }
		IObservable<Unit> SnapshotRetrievalFailedObservable { get; }
		IObservable<IDesktopWindowAdapter> ActiveApplicationObservable { get; }

		SnapshotCapturePlan GetSnapshot(CaptureParameters parameters, IFileDataStore dataStore, bool startCapture, CancellationToken ct);
	}
}
