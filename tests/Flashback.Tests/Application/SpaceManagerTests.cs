using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Flashback.Application;
using Flashback.Entities.DataContext;
using Xunit;

namespace Flashback.Tests.Application
{
    public class SpaceManagerTests
    {
        /// <summary>
        /// Personal and History are made under the configuration's data folder. A local space is
        /// made at the path it is given.
        /// </summary>
        [Fact]
        public void StartCreatesPersonalAndHistoryAndReopensTheSavedSpaces()
        {
            using (var fixture = new SpaceFixture())
            {
                var manager = fixture.Manager;
                var other = manager.CreateLocalSpace(Path.Combine(fixture.Root, "Project"));
                foreach (var name in new[] { "Personal", "History", "Project" })
                {
                    // Project was created under the root, not under the data folder, so its path
                    // is built differently.
                    var path = name == "Project" ? Path.Combine(fixture.Root, name) : Path.Combine(fixture.Configuration.DataFolder, name);
                    Assert.True(File.Exists(Path.Combine(path, "space.db")), name);
                    Assert.True(File.Exists(Path.Combine(path, "SpaceInfo.txt")), name);
                    Assert.True(Directory.Exists(Path.Combine(path, "Data")), name);
                }

                Assert.Equal(SpaceType.Personal, manager.PersonalSpace.SpaceType);
                Assert.Equal(SpaceType.History, manager.HistorySpace.SpaceType);
                // The History space gets an index folder named by its id in "N" form: 32 hex
                // digits, no dashes.
                Assert.True(Directory.Exists(Path.Combine(fixture.Configuration.DataFolder, "Index", "V3", manager.HistorySpace.Id.ToString("N"))));
                using (var context = manager.PersonalSpace.GetReadOnlyDataContext())
                {
                    Assert.True(context.Database.CompatibleWithModel(true));
                }

                // The ids are sorted so that the comparison after the restart does not depend on
                // the order in which spaces are reopened.
                var ids = manager.Spaces.Select(s => s.Id).OrderBy(i => i).ToArray();
                fixture.Stop();
                fixture.Start();

                Assert.Equal(ids, fixture.Manager.Spaces.Select(s => s.Id).OrderBy(i => i).ToArray());
                Assert.Equal(other.Id, fixture.Manager.Spaces.Single(s => s.SpaceType == SpaceType.Other).Id);
            }
        }

        /// <summary>
        /// History may be the active space but is never the capture target. The target stays on the
        /// last other space that was active.
        /// </summary>
        [Fact]
        public void HistoryIsNeverTheCaptureTargetAndPersonalAndHistoryStayOpen()
        {
            using (var fixture = new SpaceFixture())
            {
                var manager = fixture.Manager;
                Assert.Same(manager.PersonalSpace, manager.CaptureTargetSpace);

                var other = manager.CreateLocalSpace(Path.Combine(fixture.Root, "Project"));
                manager.ActiveSpace = other;
                Assert.Same(other, manager.CaptureTargetSpace);
                manager.ActiveSpace = manager.HistorySpace;
                Assert.Same(manager.HistorySpace, manager.ActiveSpace);
                Assert.Same(other, manager.CaptureTargetSpace);

                // Personal and History cannot be closed. Only other spaces raise SpaceClosing and
                // leave Spaces.
                Assert.Throws<InvalidOperationException>(() => manager.CloseSpace(manager.PersonalSpace));
                Assert.Throws<InvalidOperationException>(() => manager.CloseSpace(manager.HistorySpace));

                ISpace closing = null;
                manager.SpaceClosing += (s, e) => closing = e.Value;
                // A file saved only into the project is found through History's store while the
                // project is open, and is no longer found once the project is closed.
                var onlyInOther = other.DataStore.SaveFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("only in the project")), "txt", CancellationToken.None).Result;
                Assert.True(manager.HistorySpace.DataStore.FileWithHashExists(onlyInOther));
                manager.CloseSpace(other);
                Assert.Same(other, closing);
                Assert.DoesNotContain(other, manager.Spaces);
                Assert.False(manager.HistorySpace.DataStore.FileWithHashExists(onlyInOther));
            }
        }

        /// <summary>
        /// Copying the same snapshot twice leaves one copy with the original id. The auto-recorded
        /// snapshot in Personal is not copied along, since the target ends up holding just one.
        /// </summary>
        [Fact]
        public void CopySnapshotCopiesItsLinksAndStoredFiles()
        {
            using (var fixture = new SpaceFixture())
            {
                var manager = fixture.Manager;
                var target = manager.CreateLocalSpace(Path.Combine(fixture.Root, "Project"));
                var link = new Link("http://example.com/a", "http://example.com/b", false);
                var snapshot = fixture.SaveSnapshot(manager.PersonalSpace, "http://example.com/a", "Page A", "text of page a", link);
                var topicless = fixture.SaveSnapshot(manager.PersonalSpace, "http://example.com/c", "Page C", "text of page c");
                using (var context = manager.PersonalSpace.GetReadWriteDataContext())
                {
                    context.Snapshots.Single(s => s.Id == topicless.Id).IsAutoRecorded = true;
                    context.SaveChanges();
                }

                manager.CopySnapshot(snapshot, manager.PersonalSpace, target, true);
                manager.CopySnapshot(snapshot, manager.PersonalSpace, target, false);

                using (var context = target.GetReadOnlyDataContext())
                {
                    var copy = context.SnapshotWithLocators.Single();
                    Assert.Equal(snapshot.Id, copy.Id);
                    Assert.Equal("http://example.com/a", copy.Locators.Single().UriText);
                    Assert.Equal(link.Key, context.Links.Single().Key);
                }

                Assert.True(target.DataStore.FileWithHashExists(snapshot.DocumentContentHash));
                // After the copy, the stored text can still be reached through History.
                Assert.True(manager.HistorySpace.DataStore.FileWithHashExists(snapshot.DocumentContentHash));
            }
        }

        /// <summary>
        /// Removing a snapshot adds a tombstone with its id and drops only its own links. Its
        /// stored file goes away later, so that check polls. The other snapshot's file stays.
        /// </summary>
        [Fact]
        public void DeletingSnapshotsAddsTombstonesAndRemovesUnusedLinksAndFiles()
        {
            using (var fixture = new SpaceFixture())
            {
                var space = fixture.Manager.PersonalSpace;
                var snapshot = fixture.SaveSnapshot(space, "http://example.com/a", "Page A", "text of page a", new Link("http://example.com/a", "http://example.com/b", false));
                var kept = fixture.SaveSnapshot(space, "http://example.com/c", "Page C", "text of page c", new Link("http://example.com/c", "http://example.com/d", false));

                using (var context = space.GetReadWriteDataContext())
                {
                    context.Snapshots.Remove(context.Snapshots.Single(s => s.Id == snapshot.Id));
                    context.SaveChanges();
                }

                using (var context = space.GetReadOnlyDataContext())
                {
                    Assert.Equal(snapshot.Id, context.Tombstones.Single().ItemId);
                    Assert.Equal(kept.Id, context.Snapshots.Single().Id);
                    Assert.Equal("http://example.com/c", context.Links.Single().SourceUriText);
                }

                // WaitFor returns the last probed value, so this fails if the file still exists
                // when the time runs out.
                Assert.False(SpaceFixture.WaitFor(() => space.DataStore.FileWithHashExists(snapshot.DocumentContentHash), exists => !exists));
                Assert.True(space.DataStore.FileWithHashExists(kept.DocumentContentHash));
            }
        }
    }
}
