using Flashback.Common;

namespace Flashback.ThriftServer {
	/// <summary>
	/// Marker type; App resolves it and starts and stops it with the other services.
	/// </summary>
	public interface IThriftService : IService {
	}
}
