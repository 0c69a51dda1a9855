using System.IO;
using System.Text;
using System.Threading;
using Flashback.Common;
using Xunit;

namespace Flashback.Tests.Common
{
    public class FileDataStoreTests
    {
        [Fact]
        public async System.Threading.Tasks.Task SavedFileIsFoundOpenedAndDeletedByHash()
        {
            using (var folder = new TempFolder())
            {
                var store = new FileDataStore(folder.Path);
                store.Initialize();

                var hash = await store.SaveFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("page text")), "txt", CancellationToken.None);
                var again = await store.SaveFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("page text")), ".txt", CancellationToken.None);

                Assert.Equal(hash, again);
                Assert.Equal(SecurityUtils.GetHash256("page text"), hash);
                Assert.True(store.FileWithHashExists(hash));
                Assert.Equal(Path.Combine(folder.Path, hash + ".txt"), store.GetFilePath(hash));
                Assert.Single(Directory.GetFiles(folder.Path));

                var reopened = new FileDataStore(folder.Path);
                reopened.Initialize();
                using (var reader = new StreamReader(reopened.OpenReadOnlyFileByHash(hash, out var extension)))
                {
                    Assert.Equal(".txt", extension);
                    Assert.Equal("page text", reader.ReadToEnd());
                }

                reopened.Delete(hash);
                Assert.Null(reopened.GetFilePath(hash));
                Assert.False(File.Exists(Path.Combine(folder.Path, hash + ".txt")));
                Assert.Throws<FileNotFoundException>(() => reopened.OpenReadOnlyFileByHash(hash));
            }
        }
    }
}
