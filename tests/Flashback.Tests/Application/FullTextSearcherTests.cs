using System.Linq;
using System.Threading;
using Flashback.Application.Search;
using Xunit;

namespace Flashback.Tests.Application
{
    public class FullTextSearcherTests
    {
        private static SearchResult[] Find(Flashback.Application.ISpace space, string term)
        {
            return SpaceFixture.WaitFor(
                () =>
                    {
                        using (var results = space.Searcher.FindDocuments(term, 10, CancellationToken.None).Result)
                        {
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
                Assert.True(space.Searcher.HasSearchResults("animals"));
                Assert.False(space.Searcher.HasSearchResults("fox zebra"));
            }
        }

        [Fact]
        public void IndexCatchesUpOnChangesMadeWhileItWasStopped()
        {
            using (var fixture = new SpaceFixture())
            {
                var space = fixture.Manager.PersonalSpace;
                fixture.SaveSnapshot(space, "http://example.com/one", "First page", "indexed while running");
                Find(space, "running");

                space.Searcher.Stop();
                var later = fixture.SaveSnapshot(space, "http://example.com/two", "Second page", "written while the index was stopped");
                fixture.Stop();
                fixture.Start();

                Assert.Equal(later.Id, Find(fixture.Manager.PersonalSpace, "stopped").Single().Snapshot.Id);
            }
        }
    }
}
