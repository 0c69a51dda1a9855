/*
 * Event arguments that carry a free-text reason, set once at construction and read-only
 * afterwards.
 */
using System;

namespace Flashback.UI.Controls.DockPanel
{
    public class EventArgsWithReason : EventArgs
    {
        public EventArgsWithReason(string reason)
        {
            this.Reason = reason;
        }

        public string Reason { get; private set; }
    }
}
