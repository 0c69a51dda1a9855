using System;
using System.Linq;
using System.Threading;
using System.Web;
using Flashback.Common;
using Flashback.Contexts.Plugins;
using Flashback.Contexts.TextContent;
using Flashback.Entities.DataContext;
using Flashback.ThriftServer;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications.WebBrowsers
{
    /// <summary>
    /// A web browser window: what it shows is asked of the browser's plug-in, through the plug-in
    /// manager. Without a plug-in the window shows no known document.
    /// </summary>
    public class WebBrowserAdapter : DesktopWindowAdapter
    {
        private static readonly TimeSpan QuickAnswerTimeout = TimeSpan.FromSeconds(2);

        private static readonly TimeSpan CaptureAnswerTimeout = TimeSpan.FromSeconds(10);

        private readonly IPluginManager pluginManager;

        private readonly string browser;

        private string lastTitle;

        private ExtendedItemInfo lastInfo;

        public WebBrowserAdapter(SystemWindow window, IPluginManager pluginManager)
            : base(window)
        {
            this.pluginManager = pluginManager;
            this.browser = window.Process.ProcessName.ToLowerInvariant();
        }

        public override void RestoreScroll(WindowScroll windowScroll)
        {
            this.Ask(this.pluginManager.ScrollWindow(windowScroll.X, windowScroll.Y, MeasurementUnit.Pixel, this.browser), CaptureAnswerTimeout);
        }

        public override void CaptureDocument(SnapshotWithLinks snapshot, CaptureParameters parameters, IFileDataStore dataStore, CancellationToken ct)
        {
            var info = this.Ask(this.pluginManager.RequestExtendedItemInfo(this.browser), CaptureAnswerTimeout)
                ?? throw new InvalidOperationException("The browser plug-in did not describe the page");
            snapshot.SelectionText = parameters.UseExistingClipboardContent ? ClipboardText.GetText() : info.SelectionText;
            if (info.Links != null)
            {
                AddLinks(snapshot, info.Links.Select(l => l.Url).Where(u => !string.IsNullOrEmpty(u)));
            }

            if (info.Scroll != null && info.Scroll.Unit == MeasurementUnit.Pixel)
            {
                snapshot.WindowScroll = new WindowScroll(info.Scroll.X, info.Scroll.Y);
            }

            if (!string.IsNullOrEmpty(info.Html) || !string.IsNullOrEmpty(info.Text))
            {
                snapshot.DocumentContentExtension = string.IsNullOrEmpty(info.Html) ? "txt" : "html";
                snapshot.DocumentContentHash = ContentFiles.SaveText(info.Html ?? info.Text, snapshot.DocumentContentExtension, dataStore, ct);
            }
        }

        protected override bool DescribeDocument(SnapshotWithLinks snapshot)
        {
            // The plug-in is asked again only when the window title changes with the page.
            if (this.lastInfo == null || this.Window.Title != this.lastTitle)
            {
                this.lastTitle = this.Window.Title;
                this.lastInfo = this.pluginManager.IsPluginConnected(this.browser) ? this.Ask(this.pluginManager.RequestExtendedItemInfo(this.browser), QuickAnswerTimeout) : null;
            }

            if (string.IsNullOrEmpty(this.lastInfo?.Url) || !Uri.TryCreate(this.lastInfo.Url, UriKind.Absolute, out var url))
            {
                return false;
            }

            snapshot.Title = string.IsNullOrEmpty(this.lastInfo.Title) ? this.Window.Title : this.lastInfo.Title;
            snapshot.Locators.Add(new Locator(url.AbsoluteUri, 0));
            var query = GetSearchQuery(url);
            snapshot.Type = query == null ? SnapshotType.BrowserPage : SnapshotType.BrowserSearch;
            if (query != null)
            {
                snapshot.Locators.Add(new Locator("urn:search?q=" + Uri.EscapeDataString(query), 50));
            }

            return true;
        }

        /// <summary>The query of a search engine's result page, or null for any other page.</summary>
        private static string GetSearchQuery(Uri url)
        {
            var host = url.Host.ToLowerInvariant().Split('.');
            var engine = host.Length >= 2 ? host[host.Length - 2] : null;
            var parameter = engine == "yahoo" ? "p" : "q";
            return new[] { "google", "bing", "duckduckgo", "yahoo" }.Contains(engine) ? HttpUtility.ParseQueryString(url.Query)[parameter] : null;
        }

        /// <summary>Waits for the plug-in's answer; a command not answered in time is withdrawn.</summary>
        private ExtendedItemInfo Ask(ICommand command, TimeSpan timeout)
        {
            if (!command.CompletionHandle.WaitOne(timeout))
            {
                this.pluginManager.CancelCommand(command);
                throw new TimeoutException("The browser plug-in did not answer");
            }

            return this.pluginManager.GetItemInfo(command);
        }
    }
}
