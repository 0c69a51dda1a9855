using System;
using Flashback.Contexts.Plugins;
using Flashback.Entities.DataContext;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// Reopens a web address: in the browser whose plug-in is connected (its RestoreItem
    /// command), else in the default browser.
    /// </summary>
    public class UrlRestorer : ISnapshotRestorer
    {
        private static readonly TimeSpan PluginAnswerTimeout = TimeSpan.FromSeconds(5);

        private readonly IPluginManager pluginManager;

        public UrlRestorer(IPluginManager pluginManager)
        {
            this.pluginManager = pluginManager;
        }

        public bool CanRestore(Snapshot snapshot)
        {
            var uri = snapshot.PrimaryUri;
            return uri != null && uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public void Restore(Snapshot snapshot)
        {
            if (this.pluginManager.IsPluginConnected())
            {
                var command = this.pluginManager.RestoreItem(snapshot.PrimaryUri.AbsoluteUri);
                if (command.CompletionHandle.WaitOne(PluginAnswerTimeout))
                {
                    return;
                }

                // Not delivered in time: the default browser opens it instead, and only once.
                this.pluginManager.CancelCommand(command);
            }

            Shell.Open(snapshot.PrimaryUri.AbsoluteUri);
        }
    }
}
