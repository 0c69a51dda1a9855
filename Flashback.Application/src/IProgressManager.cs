/*
 * Tracks running operations through start and finish reports and publishes their count.
 */
using System;

namespace Flashback.Application
{
	public interface IProgressManager
	{
		IObservable<int> ActiveOperationCountObservable { get; }
		void ReportOperationStarted();
		void ReportOperationFinished();
	}
}
