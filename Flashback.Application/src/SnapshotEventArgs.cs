/*
 * Event arguments that pair a document with one of its snapshots. Both are set by the constructor
 * and can still be replaced afterwards.
 */
namespace Flashback.Application
{
  using System;

  public class SnapshotEventArgs : EventArgs
  {
    public SnapshotEventArgs(Flashback.Entities.Old.Document document, Flashback.Entities.Old.DocumentSnapshot snapshot)
    {
      this.Document = document;
      this.Snapshot = snapshot;
    }

    public Flashback.Entities.Old.Document Document { get; set; }

    public Flashback.Entities.Old.DocumentSnapshot Snapshot { get; set; }
  }
}
