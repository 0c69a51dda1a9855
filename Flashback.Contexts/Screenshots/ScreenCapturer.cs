using System;
using System.Drawing;
using System.Threading;
using Flashback.Common;
using Flashback.Contexts.Images;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Screenshots
{
    /// <summary>
    /// Takes what the screen shows inside a window's bounds and stores it as a PNG file.
    /// </summary>
    public static class ScreenCapturer
    {
        /// <summary>Returns the hash of the stored screenshot.</summary>
        public static string CaptureWindow(SystemWindow window, IFileDataStore dataStore, CancellationToken ct)
        {
            var bounds = window.Rectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                throw new InvalidOperationException("The window has no area to capture");
            }

            // Without an X display, Mono's screen copy ends the process instead of failing.
            if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                throw new InvalidOperationException("There is no screen to capture");
            }

            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, new Size(bounds.Width, bounds.Height));
                }

                return PngFiles.Save(bitmap, dataStore, ct);
            }
        }
    }
}
