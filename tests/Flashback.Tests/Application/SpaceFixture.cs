using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Flashback.Application;
using Flashback.Common;
using Flashback.Entities.DataContext;

namespace Flashback.Tests.Application
{
    /// <summary>A started SpaceManager over a temp data folder, as the program joins it.</summary>
    public sealed class SpaceFixture : IDisposable
    {
        /// <summary>
        /// The temp folder is the configuration's root. Dispose removes it last, after the spaces
        /// that keep files in it are disposed.
        /// </summary>
        private readonly TempFolder folder = new TempFolder();

        public SpaceFixture()
        {
            this.Configuration = new ConfigurationManager(this.folder.Path);
            this.Start();
        }

        public ConfigurationManager Configuration { get; }

        public SpaceManager Manager { get; private set; }

        public string Root => this.folder.Path;

        /// <summary>
        /// Each call makes a new manager, so Stop followed by Start reopens the spaces from what
        /// was saved on disk, as a restart of the program would.
        /// </summary>
        public void Start()
        {
            this.Manager = new SpaceManager(this.Configuration);
            this.Manager.Start();
        }

        /// <summary>Stops the manager and disposes its spaces, as the program does on exit.</summary>
        public void Stop()
        {
            this.Manager.Stop();
            // ToArray takes a copy, so the loop does not rely on Spaces staying unchanged while
            // spaces are disposed.
            foreach (var space in this.Manager.Spaces.ToArray())
            {
                space.Dispose();
            }
        }

        /// <summary>Saves a snapshot of a page, with its text stored in the space's file store.</summary>
        public Snapshot SaveSnapshot(ISpace space, string url, string title, string text, params Link[] links)
        {
            var snapshot = new Snapshot { Title = title, Type = SnapshotType.BrowserPage, SelectionText = "selected words" };
            snapshot.Locators.Add(new Locator(url, 0));
            // The test thread blocks on the save. The returned hash is what the tests later look
            // up with FileWithHashExists.
            snapshot.DocumentContentHash = space.DataStore.SaveFileAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), "txt", CancellationToken.None).Result;
            using (var context = space.GetReadWriteDataContext())
            {
                context.Snapshots.Add(snapshot);
                context.Links.AddRange(links);
                context.SaveChanges();
            }

            return snapshot;
        }

        /// <summary>
        /// Probes every 200 ms until done holds or the time is up. It returns the last probed value
        /// either way, so callers assert on that value. The probe runs at least once, even when
        /// seconds is 0.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, Func<T, bool> done, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            T value;
            while (!done(value = probe()) && DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
            }

            return value;
        }

        public void Dispose()
        {
            // Failures in Stop are swallowed so that the temp folder is still removed after a test
            // has already stopped the manager.
            try
            {
                this.Stop();
            }
            catch (Exception)
            {
            }

            this.folder.Dispose();
        }
    }
}
