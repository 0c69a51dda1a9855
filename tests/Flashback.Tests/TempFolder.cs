using System;
using System.IO;

namespace Flashback.Tests
{
    /// <summary>A new empty folder, deleted with what it holds on Dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets its own
            // folder under fbtests.
            this.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fbtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            // An IOException, for example from a file still held open, is swallowed so Dispose
            // never fails a test.
            try
            {
                Directory.Delete(this.Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
