/*
 * Event data that carries only the identifier of a deleted item.
 */
using System;

namespace Flashback.Application
{
    public class DeletedEventArgs<T> : EventArgs
    {
        public DeletedEventArgs(T id)
        {
            this.Id = id;
        }

        public T Id { get; private set; }
    }
}
