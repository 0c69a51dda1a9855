using System;

namespace Flashback.UI.Events
{
    public class CaptureRequestedEventArgs : EventArgs
    {
        public CaptureRequestedEventArgs(string source)
        {
            this.Source = source;
        }

        /// <summary>What asked for the capture, e.g. "Hotkey", "ContextMenu", "DockPanelButton".</summary>
        public string Source { get; }
    }
}
