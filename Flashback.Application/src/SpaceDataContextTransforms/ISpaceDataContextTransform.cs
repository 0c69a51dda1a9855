using Flashback.Application.Spaces;
using Flashback.Entities.DataContext;

namespace Flashback.Application.SpaceDataContextTransforms
{
	/// <summary>
	/// A false result tells the caller that nothing in the context needs saving.
	/// </summary>
	public interface ISpaceDataContextTransform
	{
		/// <summary>
		/// Performs transformation of dataContext
		/// </summary>
		/// <returns>True if any changes were made to the <see cref="SpaceDataContext"/></returns>
		bool Process(SpaceDataContext dataContext);
	}
}
