/*
 * Opens a snapshot through the first of its restorers that accepts it, then restores the saved
 * scroll position once the matching document becomes active. Restore records the snapshot and
 * request time as a pending scroll. RestoreDocumentScroll applies it either at once or later, when
 * the active snapshot observable reports a non-null snapshot on the UI thread, and clears it after
 * one attempt or after 30 seconds.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.Contexts.Applications.EMail;
using Flashback.Contexts.Applications.FileBrowsers;
using Flashback.Contexts.Plugins;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;
using NLog;

namespace Flashback.Application.Restorers
{
    public class MultiTargetSnapshotRestorer : ISnapshotRestorer
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IActiveDocumentManager documentManager;
        private readonly ISnapshotRestorer[] restorers;
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private DateTime restoreRequestTime;
        private Snapshot restoredSnapshot;

        public MultiTargetSnapshotRestorer(IActiveDocumentManager documentManager, IPluginManager pluginManager)
        {
            this.documentManager = documentManager;
            // Order matters: GetRestorer picks the first restorer whose CanRestore accepts the
            // snapshot.
            restorers = new ISnapshotRestorer[]
                        {
                            new FileBrowserItemRestorer(), 
                            new EmailItemRestorer(), 
                            new UrlRestorer(pluginManager)
                        };
            // Each new active snapshot retries a pending scroll restore, which covers documents
            // that open some time after Restore returns.
            documentManager
                .ActiveSnapshotObservable
                .Where(s => s != null)
                .ObserveOnUiThreadDispatcher()
                .SubscribeWithExceptionLog(Log, s => { this.RestoreDocumentScroll(); })
                .DisposeWith(subscriptions);
        }

        public bool CanRestore(Snapshot snapshot)
        {
            return this.GetRestorer(snapshot) != null;
        }

        public void Restore(Snapshot snapshot)
        {
            var restorer = this.GetRestorer(snapshot);

            if (restorer == null)
                throw new InvalidOperationException("Document restorer not found for " + snapshot);

            // These are set before the restorer runs, so an activation notification raised during
            // or after it finds the pending scroll.
            restoredSnapshot = snapshot;
            restoreRequestTime = DateTime.UtcNow;

            var currentSnapshot = documentManager.ActiveSnapshot;
            // When the same primary URI is already active, the document is not reopened; its
            // window is only brought to the foreground.
            if (currentSnapshot == null || currentSnapshot.PrimaryUri != snapshot.PrimaryUri)
            {
                Log.Debug("Restoring snapshot");
                restorer.Restore(snapshot);
            }
            else
            {
                Log.Debug("Document already open");
                SystemWindow.ForegroundWindow = documentManager.ActiveApplicationManager.ActiveDesktopWindowAdapter.Window;
            }

            RestoreDocumentScroll();
        }

        private void RestoreDocumentScroll()
        {
            if (restoredSnapshot == null)
                return;

            // A pending scroll expires after 30 seconds: a request at t=0 whose document activates
            // at t=12 is scrolled, while one activating at t=31 is dropped.
            if ((DateTime.UtcNow - restoreRequestTime) > TimeSpan.FromSeconds(30))
            {
                restoredSnapshot = null;
                return;
            }

            var currentSnapshot = documentManager.ActiveSnapshot;
            // A null or different active document leaves the pending snapshot in place for a later
            // notification.
            if (currentSnapshot == null)
                return;

            if (currentSnapshot.PrimaryUri != restoredSnapshot.PrimaryUri)
                return;
            

            if (restoredSnapshot.WindowScroll != null)
            {
                Log.Debug("Restoring document scroll to {0}", restoredSnapshot.WindowScroll);
                try
                {
                    documentManager.ActiveApplicationManager.ActiveDesktopWindowAdapter.RestoreScroll(
                        restoredSnapshot.WindowScroll);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to restore scroll", ex);
                }
            }

            // The pending snapshot is cleared after any attempt, including a missing WindowScroll
            // or a logged failure, so a scroll is applied at most once per request.
            restoredSnapshot = null;
        }

        protected ISnapshotRestorer GetRestorer(Snapshot snapshot)
        {
            return restorers.FirstOrDefault(applicationItemRestorer => applicationItemRestorer.CanRestore(snapshot));
        }
    }
}
