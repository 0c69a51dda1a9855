// Replacement of the unserved Ookii.Dialogs.Wpf library: VistaFolderBrowserDialog with only the members Flashback calls,
// shown through the BCL's WinForms FolderBrowserDialog, modal to the application's active WPF window.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public sealed class VistaFolderBrowserDialog
    {
        /// <summary>The text shown above the folder tree.</summary>
        public string Description { get; set; } = string.Empty;

        public bool ShowNewFolderButton { get; set; } = true;

        /// <summary>The folder initially selected; after an accepted dialog, the folder the user chose.</summary>
        public string SelectedPath { get; set; } = string.Empty;

        /// <summary>Shows the dialog modally; true when the user accepted a folder, false when cancelled.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = Description ?? string.Empty;
                dialog.ShowNewFolderButton = ShowNewFolderButton;
                dialog.SelectedPath = SelectedPath ?? string.Empty;

                var owner = ActiveWindowHandle();
                var result = owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new OwnerWindow(owner));
                if (result != Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private static IntPtr ActiveWindowHandle()
        {
            var application = System.Windows.Application.Current;
            var window = application?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application?.MainWindow;
            return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        private sealed class OwnerWindow : Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
