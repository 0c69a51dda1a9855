/*
 * Builds the derived class's observable on the first GetObservable call and returns that same
 * instance afterwards.
 */
using System;

namespace Flashback.Application.EventProcessors
{
    public abstract class SingletonObservableProvider<T> : IObservableProvider<T>
    {
        private readonly Lazy<IObservable<T>> observable;

        protected abstract IObservable<T> CreateObservable();

        protected SingletonObservableProvider()
        {
            // CreateObservable runs on first access rather than here, so fields that derived
            // constructors set are ready by then; Lazy's default mode makes the creation
            // thread-safe.
            observable = new Lazy<IObservable<T>>(CreateObservable);
        }

        public IObservable<T> GetObservable()
        {
            return observable.Value;
        }
    }
}
