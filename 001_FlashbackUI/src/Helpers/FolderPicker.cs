using System;
using System.IO;
using Ookii.Dialogs.Wpf;

namespace Flashback.UI.Helpers
{
    /// <summary>
    /// Asks the user for a folder with the folder dialog (Ookii's VistaFolderBrowserDialog, modal to
    /// the active window).
    /// </summary>
    public static class FolderPicker
    {
        /// <summary>
        /// Returns the chosen folder, or null when the user cancelled or chose nothing.
        /// </summary>
        /// <param name="description">The text shown above the folders.</param>
        /// <param name="initialPath">The folder selected when the dialog opens (may be null).</param>
        public static string PickFolder(string description, string initialPath)
        {
            var dialog = new VistaFolderBrowserDialog
                {
                    Description = description ?? string.Empty,
                    ShowNewFolderButton = true,
                    SelectedPath = ExistingFolderOrParent(initialPath)
                };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return null;
            }

            return dialog.SelectedPath;
        }

        /// <summary>
        /// The dialog can only preselect an existing folder: the path itself, else its nearest
        /// existing parent, else empty.
        /// </summary>
        private static string ExistingFolderOrParent(string path)
        {
            try
            {
                while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    path = Path.GetDirectoryName(path);
                }
            }
            catch (ArgumentException)
            {
                path = null;
            }

            return path ?? string.Empty;
        }
    }
}
