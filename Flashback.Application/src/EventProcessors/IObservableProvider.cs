/*
 * Supplies an observable of T; the out modifier makes it covariant in T.
 */
using System;

namespace Flashback.Application.EventProcessors
{
	public interface IObservableProvider<out T>
	{
		IObservable<T> GetObservable();
	}
}
