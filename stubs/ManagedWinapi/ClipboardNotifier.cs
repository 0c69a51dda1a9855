// Plain stand-in for ManagedWinapi's ClipboardNotifier (not served; on Windows it listens for
// the system's clipboard updates). Mono reports no clipboard updates, so here the stand-in
// desktop raises ClipboardChanged when a run copies something (StandInDesktop.Copy).
using System;
using System.Collections.Generic;

namespace ManagedWinapi
{
    public class ClipboardNotifier : IDisposable
    {
        private static readonly List<ClipboardNotifier> Notifiers = new List<ClipboardNotifier>();

        public ClipboardNotifier()
        {
            lock (Notifiers)
            {
                Notifiers.Add(this);
            }
        }

        public event EventHandler ClipboardChanged;

        public void Dispose()
        {
            lock (Notifiers)
            {
                Notifiers.Remove(this);
            }
        }

        internal static void RaiseClipboardChanged()
        {
            ClipboardNotifier[] notifiers;
            lock (Notifiers)
            {
                notifiers = Notifiers.ToArray();
            }

            foreach (var notifier in notifiers)
            {
                notifier.ClipboardChanged?.Invoke(notifier, EventArgs.Empty);
            }
        }
    }
}
