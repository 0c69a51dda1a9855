/*
 * Holds one search hit: a snapshot paired with its highlighted text.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application.Search
{
    public class SearchResult
    {
        public Snapshot Snapshot { get; set; }
        public string HighlightedText { get; set; }
    }
}
