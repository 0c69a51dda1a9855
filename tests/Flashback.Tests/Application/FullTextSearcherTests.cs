using System.Linq;
using System.Reflection;
using System.Threading;
using Flashback.Application.Search;
using Flashback.Entities.DataContext;
using Xunit;

namespace Flashback.Tests.Application
{
    public class FullTextSearcherTests
    {
        private static SearchResult[] Find(Flashback.Application.ISpace space, string term)
        {
            // The index fills after the save, so the predicate waits for a non-empty result
            // instead of taking the first, possibly empty, answer.
            return SpaceFixture.WaitFor(
                () =>
                    {
                        using (var results = space.Searcher.FindDocuments(term, 10, CancellationToken.None).Result)
                        {
                            // The page is read in full before the results are disposed.
                            return results.GetResults(0, results.Count).Result;
                        }
                    },
                r => r.Length > 0);
        }

        [Fact]
        public void SavedSnapshotIsFoundWithAHighlightedExcerpt()
        {
            using (var fixture = new SpaceFixture())
            {
                var space = fixture.Manager.PersonalSpace;
                var snapshot = fixture.SaveSnapshot(space, "http://example.com/fox", "Animals", "The quick brown fox jumps over the lazy dog near the garden wall");

                var result = Find(space, "fox garden").Single();

                Assert.Equal(snapshot.Id, result.Snapshot.Id);
                Assert.Contains("<b>fox</b>", result.HighlightedText);
                Assert.Contains("<b>garden</b>", result.HighlightedText);
                // The query "animals" matches the title "Animals", so title words are searched
                // without regard to case.
                Assert.True(space.Searcher.HasSearchResults("animals"));
                // Every term must match: "zebra" appears nowhere, so "fox zebra" finds nothing.
                Assert.False(space.Searcher.HasSearchResults("fox zebra"));

                // Snapshots without stored content are each found.
                using (var context = space.GetReadWriteDataContext())
                {
                    foreach (var url in new[] { "http://example.com/den", "http://example.com/lodge" })
                    {
                        var page = new Snapshot { Title = "Beaver home", Type = SnapshotType.BrowserPage };
                        page.Locators.Add(new Locator(url, 0));
                        context.Snapshots.Add(page);
                    }

                    context.SaveChanges();
                }

                // Both snapshots have the same title and no content, and each must still be a
                // separate hit.
                Assert.Equal(2, Find(space, "beaver").Length);

                // The content that only a deleted snapshot had leaves the index with it.
                using (var context = space.GetReadWriteDataContext())
                {
                    context.Snapshots.Remove(context.Snapshots.Single(s => s.Id == snapshot.Id));
                    context.SaveChanges();
                }

                // This waits until "garden" is no longer found. Assert.False fails if the word is
                // still indexed when the wait gives up.
                Assert.False(SpaceFixture.WaitFor(() => space.Searcher.HasSearchResults("garden"), found => !found));
            }
        }

        [Fact]
        public void IndexCatchesUpOnChangesMadeWhileItWasStopped()
        {
            using (var fixture = new SpaceFixture())
            {
                var space = fixture.Manager.PersonalSpace;
                var first = fixture.SaveSnapshot(space, "http://example.com/one", "First page", "indexed while running");
                var gone = fixture.SaveSnapshot(space, "http://example.com/gone", "Gone page", "deleted while busy");
                Find(space, "running");
                Find(space, "busy");

                // Two deletions wait while the indexer is busy (another thread holds its lock for a
                // second): stopping runs them before it ends.
                var indexerLock = typeof(FullTextSearcher).GetField("GlobalIndexerTaskLock", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var held = new ManualResetEventSlim();
                new Thread(() =>
                    {
                        lock (indexerLock)
                        {
                            held.Set();
                            Thread.Sleep(1000);
                        }
                    }).Start();
                // The lock must be held before the deletions start, or they would run at once
                // instead of queuing behind it.
                held.Wait();
                foreach (var deleted in new[] { first, gone })
                {
                    using (var context = space.GetReadWriteDataContext())
                    {
                        context.Snapshots.Remove(context.Snapshots.Single(s => s.Id == deleted.Id));
                        context.SaveChanges();
                    }
                }

                // This snapshot is saved after the searcher stops. Only the restart can index it.
                space.Searcher.Stop();
                var later = fixture.SaveSnapshot(space, "http://example.com/two", "Second page", "written while the index was stopped");
                fixture.Stop();
                fixture.Start();

                Assert.Equal(later.Id, Find(fixture.Manager.PersonalSpace, "stopped").Single().Snapshot.Id);
                // Both deletions queued behind the lock must have reached the index before it
                // stopped.
                Assert.False(fixture.Manager.PersonalSpace.Searcher.HasSearchResults("running"));
                Assert.False(fixture.Manager.PersonalSpace.Searcher.HasSearchResults("busy"));
            }
        }
    }
}
