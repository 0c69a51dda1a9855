using System.IO;
using System.Text;
using System.Threading;
using Flashback.Common;

namespace Flashback.Contexts.TextContent
{
    /// <summary>
    /// Stores a document's content (text, HTML or a copy of a file) in a data store.
    /// </summary>
    public static class ContentFiles
    {
        /// <summary>Returns the hash of the stored text.</summary>
        public static string SaveText(string text, string extension, IFileDataStore dataStore, CancellationToken ct)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                return dataStore.SaveFileAsync(stream, extension, ct).Result;
            }
        }

        /// <summary>Returns the hash of the stored copy of the file.</summary>
        public static string SaveFile(string path, IFileDataStore dataStore, CancellationToken ct)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return dataStore.SaveFileAsync(stream, PathUtils.GetExtensionWithoutDot(path), ct).Result;
            }
        }
    }
}
