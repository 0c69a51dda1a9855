/*
 * Statistics manager that does nothing: it ignores start, stop and observations, and scores every
 * locator set as 0.
 */
namespace Flashback.Application.Statistics;

using Flashback.Common;
using Flashback.Entities.DataContext;
using Flashback.Entities.Old;

public class NullDocumentStatisticsManager : IDocumentStatisticsManager, IService
{
    public void Start()
    {
    }

    public void Stop()
    {
    }

    public void NotifyOnDocumentObserved(ILocator[] locators, bool isManuallyRecorded)
    {
    }

    public double GetRelevanceScore(ILocator[] locators)
    {
        return 0.0;
    }
}
