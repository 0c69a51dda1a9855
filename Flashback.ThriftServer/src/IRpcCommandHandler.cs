namespace Flashback.ThriftServer {
	/// <summary>
	/// ThriftService passes this on to ThriftServiceHandler.
	/// </summary>
	public interface IRpcCommandHandler {
		void CaptureSnapshotSilently();
	}
}
