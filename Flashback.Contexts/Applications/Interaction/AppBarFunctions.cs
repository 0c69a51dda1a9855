using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Flashback.Contexts.Applications.Interaction
{
    public enum ABEdge
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3,
        None = 4
    }

    /// <summary>
    /// Makes a window a desktop toolbar of the Windows shell (an app bar), which reserves a
    /// screen edge for it; ABEdge.None gives the edge back.
    /// </summary>
    public static class AppBarFunctions
    {
        private const int MessageNew = 0, MessageRemove = 1, MessageQueryPos = 2, MessageSetPos = 3;

        public static void SetAppBar(Window window, ABEdge edge)
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)), hWnd = new WindowInteropHelper(window).EnsureHandle() };
            if (edge == ABEdge.None)
            {
                SHAppBarMessage(MessageRemove, ref data);
                return;
            }

            SHAppBarMessage(MessageNew, ref data);
            var source = PresentationSource.FromVisual(window);
            var toDevice = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var width = (int)(window.ActualWidth * toDevice);
            data.uEdge = (int)edge;
            data.rc = new RECT { left = 0, top = 0, right = (int)(SystemParameters.PrimaryScreenWidth * toDevice), bottom = (int)(SystemParameters.PrimaryScreenHeight * toDevice) };
            if (edge == ABEdge.Left)
            {
                data.rc.right = width;
            }
            else if (edge == ABEdge.Right)
            {
                data.rc.left = data.rc.right - width;
            }

            SHAppBarMessage(MessageQueryPos, ref data);
            SHAppBarMessage(MessageSetPos, ref data);
            window.Left = data.rc.left / toDevice;
            window.Top = data.rc.top / toDevice;
            window.Height = (data.rc.bottom - data.rc.top) / toDevice;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int message, ref APPBARDATA data);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left, top, right, bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }
    }
}
