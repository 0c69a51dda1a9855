/*
 * Kind of a space: the personal one, the history one, or any other.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application
{
	public enum SpaceType
	{
		Personal,
		History,
		Other,
	}
}
