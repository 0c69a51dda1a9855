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

		public IObservable<int> ActiveOperationCountObservable {
			get { return activeOperationCountObservable; }
		}

		/// <summary>
		/// Interlocked keeps the count exact when operations start and finish on different threads;
		/// the new value is what gets published.
		/// </summary>
		public void ReportOperationStarted() {
			activeOperationCountObservable.OnNext(Interlocked.Increment(ref activeOperations));
		}

		public void ReportOperationFinished() {
			activeOperationCountObservable.OnNext(Interlocked.Decrement(ref activeOperations));
		}
	}
}
