/*
 * Service whose single operation saves a statistics report.
 */
using Flashback.Common;

namespace Flashback.Application
{
	public interface IStatisticsReportingService : IService
	{
		void SaveStatisticsReport();
	}
}
