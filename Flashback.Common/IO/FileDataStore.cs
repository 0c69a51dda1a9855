using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Flashback.Common
{
    /// <summary>
    /// Keeps the files of one folder as &lt;hash&gt;&lt;extension&gt;, the hash being the SHA-256 of the content.
    /// </summary>
    public class FileDataStore : IFileDataStore
    {
        private readonly string folder;

        private readonly ConcurrentDictionary<string, string> extensions = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FileDataStore(string folder)
        {
            this.folder = folder;
        }

        public void Initialize()
        {
            Directory.CreateDirectory(this.folder);
            foreach (var file in Directory.GetFiles(this.folder))
            {
                var name = Path.GetFileName(file);
                var dot = name.IndexOf('.');
                if (dot != 0 && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    this.extensions[dot < 0 ? name : name.Substring(0, dot)] = dot < 0 ? string.Empty : name.Substring(dot);
                }
            }
        }

        public string GetFilePath(string hash)
        {
            return hash != null && this.extensions.TryGetValue(hash, out var extension) ? Path.Combine(this.folder, hash + extension) : null;
        }

        public bool FileWithHashExists(string hash)
        {
            return this.GetFilePath(hash) != null;
        }

        public Stream OpenReadOnlyFileByHash(string hash)
        {
            return this.OpenReadOnlyFileByHash(hash, out _);
        }

        public Stream OpenReadOnlyFileByHash(string hash, out string extension)
        {
            var path = this.GetFilePath(hash) ?? throw new FileNotFoundException("No stored file with hash " + hash);
            extension = this.extensions[hash];
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public Task<string> SaveFileAsync(Stream stream, string extension, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            extension = string.IsNullOrEmpty(extension) || extension.StartsWith(".") ? extension ?? string.Empty : "." + extension;
            var tempPath = Path.Combine(this.folder, Guid.NewGuid().ToString("N") + ".tmp");
            string hash;
            using (var sha = SHA256.Create())
            {
                using (var file = File.Create(tempPath))
                using (var hashing = new CryptoStream(file, sha, CryptoStreamMode.Write))
                {
                    stream.CopyTo(hashing);
                }

                hash = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }

            if (this.FileWithHashExists(hash))
            {
                File.Delete(tempPath);
            }
            else
            {
                File.Move(tempPath, Path.Combine(this.folder, hash + extension));
                this.extensions[hash] = extension;
            }

            return Task.FromResult(hash);
        }

        public void Delete(string hash)
        {
            var path = this.GetFilePath(hash);
            if (path != null)
            {
                File.Delete(path);
                this.extensions.TryRemove(hash, out _);
            }
        }
    }
}
