using System.Diagnostics;
using Flashback.Contexts.Applications.EMail;
using Flashback.Contexts.Applications.FileBrowsers;
using Flashback.Contexts.Applications.WebBrowsers;
using Flashback.Contexts.Config;
using Flashback.Contexts.Plugins;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// Follows the window in front and picks its adapter by the window's process. The program's
    /// own windows are passed over, so the last other application stays the active one.
    /// </summary>
    public class ActiveApplicationManager : IActiveApplicationManager
    {
        private readonly IPluginManager pluginManager;

        private readonly int ownProcessId = Process.GetCurrentProcess().Id;

        public ActiveApplicationManager(IPluginManager pluginManager)
        {
            this.pluginManager = pluginManager;
        }

        public IDesktopWindowAdapter ActiveDesktopWindowAdapter { get; private set; }

        public IDesktopWindowAdapter Update()
        {
            var window = SystemWindow.ForegroundWindow;
            if (window == null)
            {
                this.ActiveDesktopWindowAdapter = null;
            }
            else if (window != this.ActiveDesktopWindowAdapter?.Window && window.Process.Id != this.ownProcessId)
            {
                this.ActiveDesktopWindowAdapter = this.CreateAdapter(window);
            }

            return this.ActiveDesktopWindowAdapter;
        }

        private IDesktopWindowAdapter CreateAdapter(SystemWindow window)
        {
            var processName = window.Process.ProcessName;
            if (KnownApplications.IsOneOf(processName, KnownApplications.WebBrowsers))
            {
                return new WebBrowserAdapter(window, this.pluginManager);
            }

            if (KnownApplications.IsOneOf(processName, KnownApplications.FileBrowsers))
            {
                return new FileBrowserAdapter(window);
            }

            return KnownApplications.IsOneOf(processName, KnownApplications.EmailClients) ? new EmailClientAdapter(window) : new DesktopWindowAdapter(window);
        }
    }
}
