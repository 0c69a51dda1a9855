/*
 * Event data naming the space that changed and the snapshot, link and topic changes it went
 * through.
 */
using System;

namespace Flashback.Application
{
    public class SpaceChangeEventArgs : EventArgs
    {
        public SpaceChangeEventArgs(ISpace space, SpaceChanges changes) {
            Space = space;
            Changes = changes;
        }

        public ISpace Space
        {
            get;
            private set;
        }

        public SpaceChanges Changes
        {
            get;
            private set;
        }
    }
}
