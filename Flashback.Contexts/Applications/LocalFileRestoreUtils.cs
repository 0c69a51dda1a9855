using System;
using System.IO;
using System.Linq;

namespace Flashback.Contexts.Applications
{
    public static class LocalFileRestoreUtils
    {
        /// <summary>Types that run code when opened.</summary>
        private static readonly string[] UnsafeExtensions = { ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".lnk", ".url", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".ps1", ".hta", ".jar", ".reg", ".cpl" };

        /// <summary>
        /// Opens a stored file through a read-only copy in the temp folder, so the stored one is not
        /// changed; a type that runs code is refused.
        /// </summary>
        public static void RestoreWithSafetyChecks(string filePath)
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (UnsafeExtensions.Contains(extension))
            {
                throw new InvalidOperationException("A " + extension + " file is not opened: it could run a program");
            }

            var copy = Path.Combine(Path.GetTempPath(), "SavedCopies", Path.GetFileName(filePath));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            if (!File.Exists(copy))
            {
                File.Copy(filePath, copy);
                File.SetAttributes(copy, FileAttributes.ReadOnly);
            }

            Shell.Open(copy);
        }
    }
}
