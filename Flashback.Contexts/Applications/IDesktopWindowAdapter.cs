using System.Threading;
using System.Windows;
using Flashback.Common;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// One application window in front (web browser, file browser, e-mail client or any other) and
    /// what the program can read from it and do with it.
    /// </summary>
    public interface IDesktopWindowAdapter
    {
        SystemWindow Window { get; }

        /// <summary>References pasted into this application are files rather than text.</summary>
        bool InsertSnapshotAsFile { get; }

        /// <summary>Window bounds in screen pixels.</summary>
        Rect GetWindowBounds();

        void RestoreScroll(WindowScroll windowScroll);

        /// <summary>The document the window shows (locators, title, type, application), or null when it shows none.</summary>
        SnapshotWithLinks GetQuickSnapshot();

        /// <summary>Adds what a capture takes beyond the quick snapshot: selection, links, window scroll and the document's content, stored in dataStore.</summary>
        void CaptureDocument(SnapshotWithLinks snapshot, CaptureParameters parameters, IFileDataStore dataStore, CancellationToken ct);
    }

    public interface IActiveApplicationManager
    {
        /// <summary>The adapter of the window in front, or null.</summary>
        IDesktopWindowAdapter ActiveDesktopWindowAdapter { get; }

        /// <summary>Reads the window in front and returns its adapter: the same instance while the same window stays in front.</summary>
        IDesktopWindowAdapter Update();
    }

    /// <summary>
    /// Reopens the document of a snapshot in its application.
    /// </summary>
    public interface ISnapshotRestorer
    {
        bool CanRestore(Snapshot snapshot);

        void Restore(Snapshot snapshot);
    }
}
