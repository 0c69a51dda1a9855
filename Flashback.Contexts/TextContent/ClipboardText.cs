using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;

namespace Flashback.Contexts.TextContent
{
    /// <summary>
    /// Reads what the user copied. The clipboard is read on a thread of its own, as it needs a
    /// single-threaded apartment.
    /// </summary>
    public static class ClipboardText
    {
        /// <summary>The copied text, or null.</summary>
        public static string GetText()
        {
            return Read(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
        }

        /// <summary>The copied files (a file browser's copy), or null.</summary>
        public static StringCollection GetFileDropList()
        {
            return Read(() => Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null);
        }

        private static T Read<T>(Func<T> read) where T : class
        {
            T result = null;
            var thread = new Thread(() => result = read());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }
    }
}
