using System.Windows.Forms;
using Flashback.UI.CommonViewModels;

namespace Flashback.UI
{
    /// <summary>
    /// Turns snapshots into what is pasted or dropped elsewhere: text, RTF, HTML, an image or a
    /// file.
    /// </summary>
    public interface IDataLinker
    {
        DataObject GetReferenceListDraggableData(string insertionId, ReferenceDisplayStyle displayStyle, bool newLineSeparator, bool outputAsFile, params SnapshotViewModel[] snapshots);
    }

    public static class ClipboardDataFormats
    {
        /// <summary>The program's own format: the dragged snapshots themselves, for drops inside the program.</summary>
        public const string SnapshotList = "Flashback.SnapshotList";
    }
}
