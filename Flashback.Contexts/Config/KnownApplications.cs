using System;
using System.Linq;

namespace Flashback.Contexts.Config
{
    /// <summary>
    /// The applications the program has an adapter for, by process name (case ignored).
    /// </summary>
    public static class KnownApplications
    {
        public static readonly string[] WebBrowsers = { "chrome", "firefox", "msedge", "opera", "iexplore" };

        public static readonly string[] FileBrowsers = { "explorer" };

        public static readonly string[] EmailClients = { "outlook", "thunderbird" };

        public static bool IsOneOf(string processName, string[] names)
        {
            return names.Contains(processName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
