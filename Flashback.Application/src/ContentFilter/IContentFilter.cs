/*
 * Service answering whether any of a set of locators is forbidden.
 */
using Flashback.Common;
using Flashback.Entities.DataContext;

namespace Flashback.Application.ContentFilter
{
	public interface IContentFilter : IService
	{
		bool IsAnyOfTheLocatorsForbidden(params Locator[] locators);
	}
}
