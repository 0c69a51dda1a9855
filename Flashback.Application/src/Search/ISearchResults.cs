/*
 * Disposable search results, read asynchronously in pages by offset and count.
 */
using System;
using System.Threading.Tasks;

namespace Flashback.Application.Search
{
	public interface ISearchResults : IDisposable
	{
		int Count { get; }
		Task<SearchResult[]> GetResults(int offset, int count);
	}
}
