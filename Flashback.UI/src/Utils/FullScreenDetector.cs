/*
 * Reports a full-screen app only when the foreground window is topmost and its rectangle covers
 * the whole primary screen. A window one pixel short on any side gives false.
 */
using System.Drawing;
using System.Windows.Forms;
using ManagedWinapi.Windows;
using Rectangle = System.Drawing.Rectangle;

namespace Flashback.UI.Utils
{
	public static class FullScreenDetector
	{
		public static bool HasFullScreenAppOnPrimaryScreen()
		{
			var window = SystemWindow.ForegroundWindow;
			if (!window.TopMost) return false;

			var rect = window.Rectangle;
			var screen = Screen.PrimaryScreen;
			var fullScreenRect = new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
			return fullScreenRect.Contains(screen.Bounds);
		}
	}
}
