using System;
using System.Threading;
using System.Reactive.Subjects;


namespace Flashback.Application {
	public class ProgressManager : IProgressManager {

		/// <summary>
		/// Starts at zero so new subscribers see the current count at once.
		/// </summary>
		private readonly BehaviorSubject<int> activeOperationCountObservable
			= new BehaviorSubject<int>(0);

		private int activeOperations;

		private readonly object publishLock = new object();

		public IObservable<int> ActiveOperationCountObservable {
			get { return activeOperationCountObservable; }
		}

		/// <summary>
		/// The count changes and is published under one lock when operations start and finish on
		/// different threads, so subscribers get the counts one at a time and in order; the new value
		/// is what gets published.
		/// </summary>
		public void ReportOperationStarted() {
			lock (publishLock) {
				activeOperationCountObservable.OnNext(Interlocked.Increment(ref activeOperations));
			}
		}

		public void ReportOperationFinished() {
			lock (publishLock) {
				activeOperationCountObservable.OnNext(Interlocked.Decrement(ref activeOperations));
			}
		}
	}
}
