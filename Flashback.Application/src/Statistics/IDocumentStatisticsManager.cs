/*
 * Records document observations by locators and scores the relevance of a locator set.
 */
using Flashback.Common;
using Flashback.Entities.Old;

namespace Flashback.Application.Statistics
{
	public interface IDocumentStatisticsManager : IService
	{
		void NotifyOnDocumentObserved(ILocator[] locators, bool isManuallyRecorded);
		double GetRelevanceScore(ILocator[] locators);
	}
}
