namespace Flashback.ThriftServer {
	public interface IRpcCommandHandler {
		void CaptuerSnapshotSilently();
	}
}
