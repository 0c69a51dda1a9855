using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Common;

namespace Flashback.Contexts
{
    /// <summary>
    /// The History space's store: files are written to and deleted from its own store, and read
    /// from it or, when it lacks them, from the stores of the other spaces.
    /// </summary>
    public class MultiSourceFileDataStore : IFileDataStore
    {
        private readonly IFileDataStore primary;

        private readonly IFileDataStore[] sources;

        public MultiSourceFileDataStore(IFileDataStore primary, IFileDataStore[] others)
        {
            this.primary = primary;
            // The primary comes first, so its answer wins over the others'. Null entries in others
            // are dropped, but others itself must not be null.
            this.sources = new[] { primary }.Concat(others.Where(o => o != null)).ToArray();
        }

        public void Initialize()
        {
            // Only the primary is initialized; the other stores are only read from.
            this.primary.Initialize();
        }

        public string GetFilePath(string hash)
        {
            // Null when no store has a path for the hash.
            return this.sources.Select(s => s.GetFilePath(hash)).FirstOrDefault(p => p != null);
        }

        public bool FileWithHashExists(string hash)
        {
            return this.sources.Any(s => s.FileWithHashExists(hash));
        }

        public Stream OpenReadOnlyFileByHash(string hash)
        {
            return this.OpenReadOnlyFileByHash(hash, out _);
        }

        public Stream OpenReadOnlyFileByHash(string hash, out string extension)
        {
            // When no store has the file, the primary is asked anyway, so its handling of a
            // missing hash applies.
            var source = this.sources.FirstOrDefault(s => s.FileWithHashExists(hash)) ?? this.primary;
            return source.OpenReadOnlyFileByHash(hash, out extension);
        }

        public Task<string> SaveFileAsync(Stream stream, string extension, CancellationToken ct)
        {
            // Writes and deletions touch the primary only.
            return this.primary.SaveFileAsync(stream, extension, ct);
        }

        public void Delete(string hash)
        {
            this.primary.Delete(hash);
        }
    }
}
