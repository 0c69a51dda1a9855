namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// What one capture takes: a manual capture takes a screenshot, an automatic (history) one
    /// does not.
    /// </summary>
    public class CaptureParameters
    {
        /// <summary>Recorded automatically into history rather than captured by the user.</summary>
        public bool IsAutoRecorded { get; set; }

        /// <summary>The user copied the selection already (a double copy): it is read from the clipboard.</summary>
        public bool UseExistingClipboardContent { get; set; }

        public bool CaptureScreenshot => !this.IsAutoRecorded;

        /// <summary>Stored in Snapshot.CaptureLevel: 0 for automatic, 20 for manual captures.</summary>
        public int CaptureLevel => this.IsAutoRecorded ? 0 : 20;
    }
}
