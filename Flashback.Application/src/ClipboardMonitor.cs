namespace Flashback.Application
{
  using System;

  using Flashback.Common;

  using ManagedWinapi;

  /// <summary>
  /// Raises DoubleCapture when the user copies twice within DoubleCopyInterval (Ctrl+C pressed
  /// twice), unless monitoring is paused.
  /// </summary>
  public class ClipboardMonitor : IClipboardMonitor
  {
    public static readonly TimeSpan DoubleCopyInterval = TimeSpan.FromSeconds(1);

    private readonly object syncRoot = new object();

    private ClipboardNotifier notifier;

    private DateTime lastChange = DateTime.MinValue;

    private DateTime pausedUntil = DateTime.MinValue;

    private bool paused;

    public event EventHandler DoubleCapture;

    public void Start()
    {
      this.notifier = new ClipboardNotifier();
      this.notifier.ClipboardChanged += this.OnClipboardChanged;
    }

    public void Stop()
    {
      this.notifier?.Dispose();
    }

    public void Pause()
    {
      this.paused = true;
    }

    public void PauseFor(TimeSpan timeSpan)
    {
      lock (this.syncRoot)
      {
        this.pausedUntil = DateTime.UtcNow + timeSpan;
      }
    }

    public void Resume()
    {
      this.paused = false;
    }

    private void OnClipboardChanged(object sender, EventArgs e)
    {
      bool isDoubleCopy;
      lock (this.syncRoot)
      {
        var now = DateTime.UtcNow;
        if (this.paused || now < this.pausedUntil)
        {
          return;
        }

        isDoubleCopy = now - this.lastChange <= DoubleCopyInterval;
        // A third copy right after a double copy starts a new pair.
        this.lastChange = isDoubleCopy ? DateTime.MinValue : now;
      }

      if (isDoubleCopy)
      {
        this.RaiseEvent(this.DoubleCapture);
      }
    }
  }
}
