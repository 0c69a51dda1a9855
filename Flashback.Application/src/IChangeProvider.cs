/*
 * Publishes items of T as separate streams for additions, removals and changes.
 */
using System;

namespace Flashback.Application
{
	public interface IChangeProvider<T>
	{
		IObservable<T> Added { get; }
		IObservable<T> Removed { get; }
		IObservable<T> Changed { get; }
	}
}
