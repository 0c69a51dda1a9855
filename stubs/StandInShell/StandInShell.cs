// Plain stand-in for the Windows shell (ShellExecute), which opens a document, a folder or an
// address with the program the system associates with it. This host has no such shell: the
// stand-in records what was asked, so a run can check it.
using System.Collections.Generic;

namespace StandInShell
{
    public static class Shell
    {
        private static readonly List<string> OpenedTargets = new List<string>();

        /// <summary>What was asked to be opened, oldest first.</summary>
        public static string[] OpenedSoFar
        {
            get
            {
                lock (OpenedTargets)
                {
                    return OpenedTargets.ToArray();
                }
            }
        }

        public static void Open(string target)
        {
            lock (OpenedTargets)
            {
                OpenedTargets.Add(target);
            }
        }
    }
}
