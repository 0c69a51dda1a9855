namespace Flashback.Application
{
  using Flashback.ThriftServer;

  /// <summary>
  /// What a browser plug-in asks of the program: its capture button captures the page in front
  /// into the capture target space, as the program's own capture does.
  /// </summary>
  public class RpcCommandHandler : IRpcCommandHandler
  {
    private readonly ISnapshotRecorder snapshotRecorder;

    public RpcCommandHandler(ISnapshotRecorder snapshotRecorder)
    {
      this.snapshotRecorder = snapshotRecorder;
    }

    public void CaptureSnapshotSilently()
    {
      this.snapshotRecorder.CaptureFullSnapshotToCaptureTargetSpace(false);
    }
  }
}
