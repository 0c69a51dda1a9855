// Plain stand-in for ManagedWinapi's SystemWindow (not served; on Windows it wraps a window
// handle of the desktop). Here the windows are those of StandInDesktop, which a run sets: which
// windows exist, their process, title and bounds, and which one is in front.
using System.Diagnostics;

namespace ManagedWinapi.Windows
{
    public struct RECT
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public int Width => this.Right - this.Left;

        public int Height => this.Bottom - this.Top;
    }

    public class SystemWindow
    {
        public SystemWindow(Process process, string title, RECT rectangle)
        {
            this.Process = process;
            this.Title = title;
            this.Rectangle = rectangle;
        }

        /// <summary>The window in front, or null when the desktop has none; setting it brings that window to the front.</summary>
        public static SystemWindow ForegroundWindow
        {
            get => StandInDesktop.Foreground;
            set => StandInDesktop.Foreground = value;
        }

        public Process Process { get; }

        public string Title { get; set; }

        public RECT Rectangle { get; set; }

        public bool TopMost { get; set; }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool operator ==(SystemWindow a, SystemWindow b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(SystemWindow a, SystemWindow b)
        {
            return !Equals(a, b);
        }
    }
}
