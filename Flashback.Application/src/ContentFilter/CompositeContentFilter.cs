using System.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Application.ContentFilter
{
	/// <summary>
	/// Forbids what any of its filters forbids, so the recorder asks one filter.
	/// </summary>
	public class CompositeContentFilter : IContentFilter
	{
		private readonly IContentFilter[] filters;

		public CompositeContentFilter(params IContentFilter[] filters)
		{
			this.filters = filters;
		}

		public void Start()
		{
			foreach (var filter in filters)
			{
				filter.Start();
			}
		}

		public void Stop()
		{
			foreach (var filter in filters)
			{
				filter.Stop();
			}
		}

		public bool IsAnyOfTheLocatorsForbidden(params Locator[] locators)
		{
			return filters.Any(f => f.IsAnyOfTheLocatorsForbidden(locators));
		}
	}
}
