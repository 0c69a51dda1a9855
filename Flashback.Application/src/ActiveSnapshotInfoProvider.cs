/*
 * Publishes, for the active snapshot, an ActiveSnapshotInfo built from stored records of the same
 * locators. Start subscribes to the document manager's snapshot stream on the task pool, so the
 * lookups run off the producer's thread. Each lookup gathers up to ten earlier manually recorded
 * snapshots per non-history space that share a locator hash. It also asks each space's searcher
 * about the "q" value of any "urn:search" locator. lastSnapshot, guarded by syncRoot, lets a slow
 * lookup see that a newer snapshot arrived and drop its own result.
 */
namespace Flashback.Application;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Entities.DataContext;
using JetBrains.Annotations;
using NLog;
using Flashback.Common;

public class ActiveSnapshotInfoProvider : IActiveSnapshotInfoProvider, IService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly IActiveDocumentManager activeDocumentManager;

    /// <summary>
    /// Seeded with null, so a new subscriber gets null until the first lookup publishes; null is
    /// also what is published when there is no active document.
    /// </summary>
    private readonly BehaviorSubject<ActiveSnapshotInfo>
        activeSnapshotInfoObservable = new BehaviorSubject<ActiveSnapshotInfo>(null);

    private readonly CompositeDisposable subscriptions = new CompositeDisposable();

    [NotNull]
    private readonly ISpaceManager spaceManager;

    /// <summary>
    /// Holds the snapshot most recently passed to SetActiveDocument; it is written and compared
    /// under syncRoot and serves as a reference token for the staleness check at the end of a
    /// lookup.
    /// </summary>
    private volatile Snapshot lastSnapshot;

    private readonly object syncRoot = new object();

    public ActiveSnapshotInfoProvider(IActiveDocumentManager activeDocumentManager, ISpaceManager spaceManager)
    {
        this.activeDocumentManager = activeDocumentManager;
        this.spaceManager = spaceManager;
    }

    public void Start()
    {
        // The subscription is added to subscriptions so that Stop can end it.
        this.activeDocumentManager.ActiveSnapshotObservable.ObserveOn(TaskPoolScheduler.Default)
                                                           .SubscribeWithExceptionLog(
                                                               Log, this.SnapshotChanged).DisposeWith(
                                                               this.subscriptions);
    }

    public void Stop()
    {
        // A disposed CompositeDisposable disposes anything added to it later at once, so a Start
        // after Stop leaves no live subscription.
        this.subscriptions.Dispose();
    }

    public IObservable<ActiveSnapshotInfo> ActiveSnapshotInfoObservable
    {
        get { return this.activeSnapshotInfoObservable; }
    }

    /// <summary>
    /// The lookup runs outside the lock, so calls may overlap; only a call whose snapshot is still
    /// lastSnapshot when it finishes publishes.
    /// </summary>
    public void SetActiveDocument([CanBeNull] Snapshot snapshot)
    {
        lock (this.syncRoot)
        {
            this.lastSnapshot = snapshot;

            if (snapshot == null)
            {
                // Null is published inside the lock right away, since there is nothing to look up.
                this.activeSnapshotInfoObservable.OnNext(null);
                return;
            }
        }

        var mentions = new List<SpaceMention>();
        // Takes the "q" parameter of the first locator whose text starts with "urn:search"; it
        // stays null when there is none, which skips the search checks.
        var query =
            snapshot.Locators.Where(l => l.UriText.StartsWith("urn:search"))
                    .Select(l => l.Uri.GetQueryStringParameter("q"))
                    .FirstOrDefault();
        bool hasSearchResults = false;
        string[] uriHashes = snapshot.Locators.Select(l => l.UriHash).ToArray();

        // With no locators no space is opened, and the info is published with no mentions and
        // hasSearchResults false.
        if (uriHashes.Any())
        {
            using (var measurement = new TimeMeasurement(null))
            {
                foreach (var space in this.spaceManager.Spaces)
                {
                    // History spaces are left out of the mentions, so only manually kept
                    // collections count as earlier records; the search check below covers every space.
                    if (space.SpaceType != SpaceType.History)
                    {
                        using (var db = space.GetReadOnlyDataContext())
                        {
                            bool any;
                            // One hash is matched by equality and several by Contains; either way
                            // this only tests for existence before the heavier snapshot query
                            // below runs.
                            if (uriHashes.Length == 1)
                            {
                                var firstHash = uriHashes.First();
                                any = db.Locators.Any(l => l.UriHash == firstHash);
                            }
                            else
                            {
                                any = db.Locators.Any(l => uriHashes.Contains(l.UriHash));
                            }
                            if (any)
                            {
                                // Keeps manual snapshots only: those with notes come first (false
                                // sorts before true), then the highest revision. The cap is ten
                                // per space, so three non-history spaces can give up to 30
                                // mentions.
                                foreach (var mentionedSnapshot in
                                    db.SnapshotWithLocators.AsNoTracking()
                                      .Where(s => s.Locators.Any(l => uriHashes.Contains(l.UriHash)) && s.IsAutoRecorded == false)
                                      .OrderBy(s => s.Notes == null)
                                      .ThenByDescending(s => s.LastChangeInfo.Revision)
                                      .Take(10))
                                {
                                    mentions.Add(new SpaceMention(space.Id, mentionedSnapshot));
                                }
                            }
                        }
                    }

                    // Runs for every space, history spaces included. Once a space reports results,
                    // || skips the searches of the remaining spaces, and a space whose search
                    // throws counts as having no results.
                    if (!string.IsNullOrEmpty(query))
                    {
                        try
                        {
                            hasSearchResults = hasSearchResults || space.Searcher.HasSearchResults(query);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Failed to search active snapshot info");
                        }
                    }
                }

                Log.Trace(
                    "Snapshot info obtained in {0:N0} ms. Mentions: {1}",
                    measurement.Elapsed.TotalMilliseconds,
                    mentions.Count);
            }
        }

        // A newer SetActiveDocument may have replaced lastSnapshot meanwhile; publishing then
        // would overwrite fresher info with stale info. The check and the publication hold the
        // lock that a newer call takes to replace lastSnapshot.
        lock (this.syncRoot)
        {
            // Reference comparison: if a newer call replaced lastSnapshot, this result is dropped.
            if (snapshot == this.lastSnapshot)
            {
                var result = new ActiveSnapshotInfo(snapshot, mentions.ToArray(), query, hasSearchResults);
                this.activeSnapshotInfoObservable.OnNext(result);
            }
        }
    }

    /// <summary>
    /// Callback for the Start subscription; it runs on a task pool thread.
    /// </summary>
    private void SnapshotChanged(Snapshot snapshot)
    {
        this.SetActiveDocument(snapshot);
    }
}
