/*
 * Full-text search service: asynchronous, cancellable document search capped at maxCount, plus a
 * has-results check.
 */
using Flashback.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Flashback.Application.Search
{
	public interface IFullTextSearcher : IService
	{
		Task<ISearchResults> FindDocuments(string searchTerm, int maxCount, CancellationToken cancellationToken);
		bool HasSearchResults(string searchTerm);
	}
}
