using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autofac;
using Flashback.Application;
using Flashback.Common;
using Flashback.ThriftServer;
using ManagedWinapi.Windows;
using Xunit;

namespace Flashback.Tests.Program
{
    /// <summary>Tests on the stand-in desktop and the plug-in port: one at a time.</summary>
    [CollectionDefinition("Desktop")]
    public class DesktopCollection
    {
    }

    /// <summary>
    /// The program's core services composed and started as the program does it, over a temp data
    /// folder, with the stand-in desktop and plug-in.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        private readonly TempFolder folder = new TempFolder();

        private readonly List<Process> plugins = new List<Process>();

        /// <summary>
        /// configure runs before the container is built, so anything it writes into the data folder
        /// is in place when the services start.
        /// </summary>
        public ProgramFixture(Action<ConfigurationManager> configure = null)
        {
            this.Configuration = new ConfigurationManager(this.folder.Path);
            configure?.Invoke(this.Configuration);
            var builder = new ContainerBuilder();
            builder.RegisterInstance(this.Configuration).As<IConfigurationManager>();
            builder.RegisterModule<ApplicationModule>();
            this.Container = builder.Build();
            // Start order: application, clipboard monitor, then the plug-in port. Dispose stops
            // them in the reverse order.
            this.Resolve<IApplicationManager>().Start();
            this.Resolve<IClipboardMonitor>().Start();
            this.Resolve<IThriftService>().Start();
        }

        public ConfigurationManager Configuration { get; }

        /// <summary>What the plug-in stand-ins printed: the commands they received and answered.</summary>
        public StringBuilder PluginOutput { get; } = new StringBuilder();

        public IContainer Container { get; }

        public string Root => this.folder.Path;

        public ISpaceManager Spaces => this.Resolve<ISpaceManager>();

        public T Resolve<T>()
        {
            return this.Container.Resolve<T>();
        }

        /// <summary>A browser window in front whose plug-in (the stand-in) reports the page.</summary>
        public void ShowPage(string url, string title, params string[] pluginArguments)
        {
            // Only one plug-in runs at a time. The previous one is killed so it stops reporting
            // its page.
            this.ClosePlugins();
            var arguments = new[] { "--browser", "chrome", "--interval", "200", "--url", url, "--title", title }.Concat(pluginArguments);
            // The exe path is derived from the test assembly's folder by swapping
            // tests/Flashback.Tests for stubs/PluginClient, so both builds must keep that layout.
            var exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramFixture).Assembly.Location).Replace(Path.Combine("tests", "Flashback.Tests"), Path.Combine("stubs", "PluginClient")), "PluginClient.exe");
            // Every argument is wrapped in quotes so that titles with spaces stay one argument.
            var plugin = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
            plugin.OutputDataReceived += (s, e) =>
                {
                    // Output arrives on other threads, so appends are locked on the builder.
                    lock (this.PluginOutput)
                    {
                        this.PluginOutput.AppendLine(e.Data);
                    }
                };
            plugin.BeginOutputReadLine();
            this.plugins.Add(plugin);
            // The window belongs to the process "chrome" and has the browser's title form, so the
            // program follows it as that browser.
            this.Window("chrome", title + " - Google Chrome");
            this.WaitForActiveDocument(url);
        }

        /// <summary>Waits until the program follows the document in front.</summary>
        public void WaitForActiveDocument(string uri)
        {
            var documents = this.Resolve<IActiveDocumentManager>();
            // The primary URI string is compared exactly, so callers pass the AbsoluteUri form.
            // The result of WaitFor is ignored, so this returns after the time is up without
            // failing.
            Application.SpaceFixture.WaitFor(() => documents.ActiveSnapshot?.PrimaryUriString, u => u == uri);
        }

        public SystemWindow Window(string processName, string title)
        {
            return StandInDesktop.OpenWindow(processName, title, new RECT(0, 0, 320, 200));
        }

        public void ClosePlugins()
        {
            foreach (var plugin in this.plugins)
            {
                plugin.Kill();
            }

            this.plugins.Clear();
        }

        public Flashback.Entities.DataContext.Snapshot[] SnapshotsIn(ISpace space)
        {
            using (var context = space.GetReadOnlyDataContext())
            {
                return context.SnapshotWithLocators.ToArray();
            }
        }

        public void Dispose()
        {
            // Plug-ins go first, then services in reverse start order, then spaces, desktop and
            // container. The folder goes last because everything before it may hold files in it.
            this.ClosePlugins();
            this.Resolve<IThriftService>().Stop();
            this.Resolve<IClipboardMonitor>().Stop();
            this.Resolve<IApplicationManager>().Stop();
            foreach (var space in this.Spaces.Spaces.ToArray())
            {
                space.Dispose();
            }

            StandInDesktop.Close();
            this.Container.Dispose();
            this.folder.Dispose();
        }
    }
}
