using System;
using Flashback.UI.Events;

namespace Flashback.UI
{
    /// <summary>
    /// Where the user's capture and insert requests come from: the global hotkeys, and the menu
    /// items and buttons that call the Capture methods. Each request is raised with its source.
    /// </summary>
    public interface IInteractionManager
    {
        event EventHandler<CaptureRequestedEventArgs> CaptureSnapshotSilentlyRequested;

        event EventHandler<CaptureRequestedEventArgs> CaptureWithNoteRequested;

        event EventHandler InsertReferenceRequested;

        /// <summary>Registers the hotkeys of the UI settings; they follow later changes of the settings.</summary>
        void Initialize(IUiManager uiManager);

        /// <summary>Turns the hotkeys off until the UI settings are saved again (while the settings window edits them).</summary>
        void DisableHotkeys();

        void CaptureSnapshotSilently(string source);

        void CaptureSnapshotWithNote(string source);
    }
}
