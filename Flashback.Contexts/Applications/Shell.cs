using System;
using System.Diagnostics;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// Opens a document, folder or address with the program the desktop associates with it. On
    /// Windows that is the shell; other hosts get the stand-in shell.
    /// </summary>
    public static class Shell
    {
        public static void Open(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            else
            {
                StandInShell.Shell.Open(target);
            }
        }
    }
}
