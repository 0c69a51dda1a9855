/*
 * No-op content filter: Start and Stop do nothing, and every locator set is reported as allowed.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application.ContentFilter
{
	public class NullContentFilter : IContentFilter
	{
		public void Start()
		{

		}

		public void Stop()
		{

		}

		public bool IsAnyOfTheLocatorsForbidden(params Locator[] locators)
		{
			return false;
		}
	}
}
