using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Flashback.Common
{
    /// <summary>
    /// Content-addressed file store: each file is kept under the hash of its content, with its
    /// extension.
    /// </summary>
    public interface IFileDataStore
    {
        void Initialize();

        /// <summary>Full path of the stored file, or null when no file has that hash.</summary>
        string GetFilePath(string hash);

        bool FileWithHashExists(string hash);

        Stream OpenReadOnlyFileByHash(string hash);

        Stream OpenReadOnlyFileByHash(string hash, out string extension);

        /// <summary>Stores the content of the stream and returns its hash. The stream is read before the method returns.</summary>
        Task<string> SaveFileAsync(Stream stream, string extension, CancellationToken ct);

        void Delete(string hash);
    }

    public interface IFileDataStoreProvider
    {
        IFileDataStore GetActiveDataStore();
    }
}
