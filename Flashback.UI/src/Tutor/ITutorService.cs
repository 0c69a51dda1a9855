using Flashback.Common;

namespace Flashback.UI.Tutor
{
	/// <summary>
	/// Shows the user tips as they start using the program.
	/// </summary>
	public interface ITutorService : IService
	{
	}
}
