/*
 * Contract with a single Save method; ISpaceManager implements it.
 */
namespace Flashback.Application
{
	public interface IAutoSaveable
	{
		void Save();
	}
}
