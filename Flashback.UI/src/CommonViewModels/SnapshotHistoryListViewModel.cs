/*
 * Holds the state of one space's snapshot list in a mode fixed at construction: history, topic or
 * search. Snapshots returns the current search results, the focused topic's snapshots, or a lazily
 * created virtualized list of all snapshots that resets when the space reports relevant changes.
 * SelectedSnapshot and SelectedSnapshots are kept in step through a shared reentrancy flag. Next
 * and previous cycle through snapshots sharing a locator URI hash with the selection; that list is
 * loaded on first use and dropped once the selection leaves it. Searches run one at a time: a new
 * search text cancels the running search, whose results are then discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;
using AlphaChiTech.Virtualization;
using Flashback.Application;
using Flashback.Application.Search;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using NLog;

namespace Flashback.UI.CommonViewModels
{
	public class SnapshotHistoryListViewModel : PropertyChangedBase
	{
		private readonly ISpace space;
		private readonly SpaceSnapshotProvider spaceSnapshotProvider;
		private readonly ISpaceViewModelFactory spaceViewModelFactory;
		private readonly IDataLinker dataLinker;

		public SnapshotHistoryListViewModel(ISpace space, ISpaceViewModelFactory spaceViewModelFactory, IDataLinker dataLinker, SnapshotListMode mode)
		{
			this.space = space;
			this.spaceViewModelFactory = spaceViewModelFactory;
			this.dataLinker = dataLinker;
			Mode = mode;
			SelectedSnapshots = new ObservableCollection<SnapshotViewModel>();
			SelectedSnapshots.CollectionChanged += SelectedSnapshots_CollectionChanged;

			spaceSnapshotProvider = new SpaceSnapshotProvider(space, spaceViewModelFactory);
		}

		public ObservableCollection<SnapshotViewModel> SelectedSnapshots { get; }

		public SnapshotViewModel HoveredSnapshot
		{
			get { return hoveredSnapshot; }
			set
			{
				if (Equals(value, hoveredSnapshot))
					return;
				hoveredSnapshot = value;
				NotifyOfPropertyChange(() => HoveredSnapshot);
				NotifyOfPropertyChange(() => ShowingTopicOrSnapshot);
			}
		}
		public SnapshotListMode Mode { get; }

		public bool ShowingTopicOrSnapshot => HoveredSnapshot != null || FocusedTopic != null;

		public SnapshotViewModel SelectedSnapshot
		{
			get { return selectedSnapshot; }
			set
			{
				if (Equals(value, selectedSnapshot))
					return;
				selectedSnapshot = value;

				// The per-document list is kept only while the new selection is inside it, so
				// stepping with next/previous does not reload it; any other selection clears it
				// and recomputes whether stepping is possible.
				if (snapshotsForDocument == null || value == null || !snapshotsForDocument.Contains(value))
				{
					snapshotsForDocument = null;
					UpdateHaveMultipleSnapshotsForDocument();
				}

				// The flag stops SelectedSnapshots_CollectionChanged from reassigning
				// SelectedSnapshot while this setter rewrites the collection.
				if (!selectedSnapshotCollectionChanging)
				{
					selectedSnapshotCollectionChanging = true;
					try
					{
						// A collection already holding exactly this one item is left alone, so it
						// is not cleared and refilled needlessly.
						if (SelectedSnapshots.Count != 1 || SelectedSnapshots[0] != value)
						{
							SelectedSnapshots.Clear();
							if (value != null)
								SelectedSnapshots.Add(value);
						}
					}
					finally
					{
						selectedSnapshotCollectionChanging = false;
					}
				}

				// Selecting a snapshot hides the graph, and ToggleRelationsGraph clears the
				// selection when showing it, so a selection and the graph are not shown together.
				if (value != null && ShowRelationsGraph)
					ShowRelationsGraph = false;

				NotifyOfPropertyChange(() => SelectedSnapshot);
				NotifyOfPropertyChange(() => ShowScreenShotPreview);
				NotifyOfPropertyChange(() => ShowTextSelectionPreview);
			}
		}

		public SnapshotViewModel CenteredSnapshot
		{
			get { return centeredSnapshot; }
			set
			{
				if (Equals(value, centeredSnapshot))
					return;
				centeredSnapshot = value;
				NotifyOfPropertyChange(() => CenteredSnapshot);
			}
		}

		public string SearchText
		{
			get { return searchText; }
			set
			{
				if (value == searchText)
					return;
				searchText = value;
				NotifyOfPropertyChange(() => SearchText);
				NotifyOfPropertyChange(() => InSearchMode);
				NotifyOfPropertyChange(() => IsSearchInProgress);
				NotifyOfPropertyChange(() => NothingFoundUsingSearch);
				NotifyOfPropertyChange(() => IsShowingHistory);

				// Cancelling makes the running StartSearch discard its results instead of
				// publishing them over the new search.
				if (searchTaskCancellation != null)
				{
					searchTaskCancellation.Cancel();
					searchTaskCancellation = null;
				}

				// Mode never changes, so outside search mode the text is only stored and no search
				// starts.
				if (InSearchMode)
				{
					// Not awaited; StartSearch catches its own exceptions and raises the change
					// notifications itself when results arrive.
					StartSearch(value);
				}
				NotifyOfPropertyChange(() => Snapshots);
			}
		}

		public bool InSearchMode => Mode == SnapshotListMode.Search;
		public bool IsShowingTopic => Mode == SnapshotListMode.Topic;
		public bool IsShowingHistory => Mode == SnapshotListMode.History;

		public TopicViewModel FocusedTopic
		{
			get { return focusedTopic; }
			set
			{
				if (Equals(value, focusedTopic))
					return;
				focusedTopic = value;
				NotifyOfPropertyChange(() => Snapshots);
				NotifyOfPropertyChange(() => FocusedTopic);
				NotifyOfPropertyChange(() => IsShowingTopic);
				NotifyOfPropertyChange(() => IsShowingHistory);
				NotifyOfPropertyChange(() => ShowingTopicOrSnapshot);

				// With the graph visible, the newly focused topic's graph is refreshed; losing the
				// focused topic hides the graph.
				if (ShowRelationsGraph)
					FocusedTopic?.UpdateContentGraph();

				if (focusedTopic == null)
					ShowRelationsGraph = false;
			}
		}
		public string ResearchGraphToggleTitle => (ShowRelationsGraph ? "Hide" : "Show") + " graph";

		public bool ShowRelationsGraph
		{
			get { return showRelationsGraph; }
			set
			{
				if (value.Equals(showRelationsGraph))
					return;
				showRelationsGraph = value;
				NotifyOfPropertyChange(() => ShowRelationsGraph);
				NotifyOfPropertyChange(() => ResearchGraphToggleTitle);
			}
		}

		public void ToggleRelationsGraph()
		{
			ShowRelationsGraph = !ShowRelationsGraph;
			EventLogger.Log("UI.ToggleTopicGrapth", new
			{
				ShowRelationsGraph = ShowRelationsGraph
			});
			if (ShowRelationsGraph)
			{
				// Showing the graph needs a focused topic, whose graph is rebuilt before the
				// selection is cleared.
				FocusedTopic.UpdateContentGraph();
				SelectedSnapshot = null;
			}
		}

		/// <summary>
		/// A search counts as running while its cancellation source is held; StartSearch clears it
		/// when results arrive or the search fails.
		/// </summary>
		public bool IsSearchInProgress => InSearchMode && searchTaskCancellation != null;

		public bool NothingFoundUsingSearch => InSearchMode && searchTaskCancellation == null && Snapshots.IsNullOrEmpty();

		/// <summary>
		/// Topic mode needs FocusedTopic set before this is read; history mode creates the full
		/// list and its change subscription on first read.
		/// </summary>
		public IEnumerable Snapshots
		{
			get
			{
				if (InSearchMode)
					return searchSnapshots;
				if (IsShowingTopic)
					return FocusedTopic.Snapshots;
				EnsureSnapshotsInitialized();

				return allExplicitSnapshots;
			}
		}

		public bool IsHistorySpace => space.SpaceType == SpaceType.History;
		public DataGridCellInfo CurrentCell
		{
			get { return currentCell; }
			set
			{
				if (Equals(value, currentCell))
					return;
				currentCell = value;
				NotifyOfPropertyChange(() => CurrentCell);
				NotifyOfPropertyChange(() => ShowScreenShotPreview);
				NotifyOfPropertyChange(() => ShowTextSelectionPreview);
			}
		}

		public bool ShowScreenShotPreview => CurrentCell.IsValid && !ShowTextSelectionPreview && SelectedSnapshot != null && SelectedSnapshot.HasScreenshotImage;

		/// <summary>
		/// Text preview is shown only when the current cell is in the column at display index 1 and
		/// the selected snapshot has a text selection; otherwise a valid cell may show the
		/// screenshot.
		/// </summary>
		public bool ShowTextSelectionPreview
		{
			get
			{
				if (CurrentCell.IsValid)
					if (CurrentCell.Column.DisplayIndex == 1 && SelectedSnapshot != null)
						return SelectedSnapshot.HasTextSelection;
				return false;

			}
		}

		public bool CanShowNext => haveMultipleSnapshotsForDocument;
		public bool CanShowPrevious => haveMultipleSnapshotsForDocument;

		public void ShowNext()
		{
			ShowNextSnapshot();
		}
		public void ShowPrevious()
		{
			ShowPreviousSnapshot();
		}

		/// <summary>
		/// Stepping is possible only if some other snapshot shares any locator URI hash with the
		/// selection; a selection without a primary URI disables it without a query.
		/// </summary>
		private void UpdateHaveMultipleSnapshotsForDocument()
		{
			if (SelectedSnapshot == null || SelectedSnapshot.Model.PrimaryUri == null)
			{
				haveMultipleSnapshotsForDocument = false;
				NotifyOfPropertyChange(() => CanShowNext);
				NotifyOfPropertyChange(() => CanShowPrevious);
				return;
			}

			var uriHashes = SelectedSnapshot.Model.Locators.Select(l => l.UriHash).ToArray();

			var currentSnapshotId = SelectedSnapshot.Model.Id;
			using (var db = space.GetReadOnlyDataContext())
			{

				haveMultipleSnapshotsForDocument = db.SnapshotWithLocators
					.Any(s => s.Locators.Any(l => uriHashes.Contains(l.UriHash)) && s.Id != currentSnapshotId);
			}
			NotifyOfPropertyChange(() => CanShowNext);
			NotifyOfPropertyChange(() => CanShowPrevious);
		}

		public async Task DeleteSelectedSnapshots()
		{
			var snapshots = SelectedSnapshots.ToArray();

			DialogResult result;

			// One snapshot is named by its short title in the prompt; several are counted.
			if (snapshots.Length == 1)
				result = MessageBox.Show($"Are you sure you want to delete snapshot '{snapshots.First().ShortTitle}'?", "Delete snapshot",
						MessageBoxButtons.YesNo);
			else
				result = MessageBox.Show($"Are you sure you want to delete {snapshots.Length} snapshots?", "Delete snapshots",
				MessageBoxButtons.YesNo);

			if (result != DialogResult.Yes)
				return;

			await DeleteSnapshots(snapshots);
		}

		public async Task DeleteSnapshots(SnapshotViewModel[] snapshotViewModels)
		{
			Log.Debug("Removing {0} snapshots from space {1}", snapshotViewModels.Length, space.SpaceType);
			EventLogger.Log("UI.RemoveSnapshots", new
			{
				Count = snapshotViewModels.Length,
				Space = space.SpaceType.ToString()
			});
			// Snapshots are removed from the visible list before the database, so they disappear
			// even while the save is pending.
			foreach (var snapshotViewModel in snapshotViewModels)
			{
				// allExplicitSnapshots is created lazily in history mode: a search or topic list
				// may not have it.
				allExplicitSnapshots?.Remove(snapshotViewModel);
			}
			using (var db = space.GetReadWriteDataContext())
			{
				var snapshots = snapshotViewModels.Select(s => s.Model).ToArray();
				// Rows are matched by Id, and the removal is committed by the awaited save.
				db.Snapshots.RemoveExisting(snapshots, s => s.Id);
				await db.SaveChangesAsync();
			}
		}


		public IDataObject GetDraggableData(ReferenceDisplayStyle displayStyle, bool newLineSeparator, bool outputAsFile)
		{
			if (!SelectedSnapshots.Any())
				return null;

			// Each drag gets a new 32-hex-digit identifier; nothing is returned when the selection
			// is empty.
			return dataLinker.GetReferenceListDraggableData(Guid.NewGuid().ToString("N"), displayStyle, newLineSeparator, outputAsFile, SelectedSnapshots.ToArray());

		}


		/// <summary>
		/// Only added or deleted snapshots, topic changes or unknown changes reset the full list;
		/// other changes leave it as is. The subscription exists only after that list is created,
		/// so it is set here.
		/// </summary>
		private void HandleSpaceChanges(SpaceChanges changes)
		{
			if (!changes.HasAny)
				return;
			if (changes.UnknownChangesHappened || changes.Snapshots.Added.Any() ||
				changes.Snapshots.Deleted.Any() || changes.Topics.HasAnyChanges)
				allExplicitSnapshots.ResetAsync();
		}

		private async Task StartSearch(string query)
		{
			// Old results and selection are cleared before the query so nothing stale is shown
			// while it runs.
			searchSnapshots = null;
			SelectedSnapshot = null;

			var cancellation = new CancellationTokenSource();
			try
			{
				searchTaskCancellation = cancellation;
				NotifyOfPropertyChange(() => IsSearchInProgress);
				NotifyOfPropertyChange(() => NothingFoundUsingSearch);
				searchSnapshots = null;
				searchResults?.Dispose();
				// At most 100 documents are requested, and the token lets a newer search cancel
				// this one.
				var results = await space.Searcher.FindDocuments(query, 100, cancellation.Token);
				// A search cancelled while awaiting disposes its results and is dropped here, so it
				// cannot publish them nor take the place of a newer search's results.
				if (cancellation.IsCancellationRequested)
					results.Dispose();
				cancellation.Token.ThrowIfCancellationRequested();
				searchResults = results;
				var provider = new SearchResultsProvider(searchResults, spaceViewModelFactory);
				searchSnapshots = new VirtualizingObservableCollection<SnapshotViewModel>(provider, null, null, 10);
				// Clearing the source marks the search finished, which IsSearchInProgress and
				// NothingFoundUsingSearch read.
				searchTaskCancellation = null;
				NotifyOfPropertyChange(() => Snapshots);
				NotifyOfPropertyChange(() => IsSearchInProgress);
				NotifyOfPropertyChange(() => NothingFoundUsingSearch);
			}
			catch (OperationCanceledException)
			{

			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to search");
				// A failed search is over: unless a newer one runs, nothing is in progress and
				// nothing was found.
				if (searchTaskCancellation == cancellation)
				{
					searchTaskCancellation = null;
					NotifyOfPropertyChange(() => IsSearchInProgress);
					NotifyOfPropertyChange(() => NothingFoundUsingSearch);
				}
			}
		}

		/// <summary>
		/// When the UI changes the selection, SelectedSnapshot follows only if it has left the
		/// collection, becoming the first item or null; the flag stops the setter from rewriting
		/// the collection in turn.
		/// </summary>
		private void SelectedSnapshots_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (selectedSnapshotCollectionChanging)
				return;

			selectedSnapshotCollectionChanging = true;
			if (!SelectedSnapshots.Contains(SelectedSnapshot))
				SelectedSnapshot = SelectedSnapshots.FirstOrDefault();
			selectedSnapshotCollectionChanging = false;
		}

		/// <summary>
		/// Loads every snapshot sharing a locator URI hash with the selection, itself included,
		/// with the highest revision first; ToArray runs the query before view models are built in
		/// memory.
		/// </summary>
		private void EnsureSnapshotsForDocumentUpdated()
		{
			if (snapshotsForDocument == null)
			{
				if (SelectedSnapshot == null)
					throw new InvalidOperationException("Select a snapshot before doing this");
				var uriHashes = SelectedSnapshot.Model.Locators.Select(l => l.UriHash).ToArray();
				using (var db = space.GetReadOnlyDataContext())
				{
					
					snapshotsForDocument = db.SnapshotWithLocators
						.Where(s => s.Locators.Any(l =>  uriHashes.Contains(l.UriHash)))
						.OrderByDescending(s => s.LastChangeInfo.Revision)
						.ToArray()
						.Select(s => spaceViewModelFactory.GetViewModel(s)).ToList();
				}
			}
		}

		private void EnsureSnapshotsInitialized()
		{
			if (allExplicitSnapshots == null)
			{
				allExplicitSnapshots = new VirtualizingObservableCollection<SnapshotViewModel>(spaceSnapshotProvider);
				// Space changes are handled on the UI thread dispatcher, where the list is bound.
				snapshotChangeSubscription = space.SpaceChangedObservable.ObserveOnUiThreadDispatcher().Subscribe(HandleSpaceChanges);
			}
		}

		private void ShowNextSnapshot()
		{
			EventLogger.Log("UI.ShowNextSnapshot");
			EnsureSnapshotsForDocumentUpdated();
			// Wraps to the start: with three snapshots and index 2, (2 + 1) % 3 gives 0; a
			// selection missing from the list has index -1 and moves to 0.
			var newIndex = (snapshotsForDocument.IndexOf(SelectedSnapshot) + 1) % snapshotsForDocument.Count;
			SelectedSnapshot = snapshotsForDocument[newIndex];
			// Hover and centering follow the new selection so the view brings it forward.
			HoveredSnapshot = SelectedSnapshot;
			CenteredSnapshot = SelectedSnapshot;
		}


		private void ShowPreviousSnapshot()
		{
			EventLogger.Log("UI.ShowPreviousSnapshot");
			EnsureSnapshotsForDocumentUpdated();
			var currentIndex = snapshotsForDocument.IndexOf(SelectedSnapshot);
			// Wraps to the end: with three snapshots, index 0 moves to 2, and a missing selection
			// (-1) also moves to 2.
			var newIndex = currentIndex >= 1 ? currentIndex - 1 : snapshotsForDocument.Count - 1;
			SelectedSnapshot = snapshotsForDocument[newIndex];
			HoveredSnapshot = SelectedSnapshot;
			CenteredSnapshot = SelectedSnapshot;
		}

		private TopicViewModel focusedTopic;
		private bool haveMultipleSnapshotsForDocument;
		private SnapshotViewModel hoveredSnapshot;
		private ISearchResults searchResults;
		private VirtualizingObservableCollection<SnapshotViewModel> searchSnapshots;
		/// <summary>
		/// Non-null while a search runs; StartSearch compares its own source against it to tell
		/// whether a newer search has replaced it.
		/// </summary>
		private CancellationTokenSource searchTaskCancellation;
		private string searchText;
		private SnapshotViewModel selectedSnapshot;
		private VirtualizingObservableCollection<SnapshotViewModel> allExplicitSnapshots;
		private SnapshotViewModel centeredSnapshot;
		private DataGridCellInfo currentCell;
		/// <summary>
		/// Shared by the SelectedSnapshot setter and the collection handler so neither re-enters
		/// the other.
		/// </summary>
		private bool selectedSnapshotCollectionChanging;
		private bool showRelationsGraph;
		private IDisposable snapshotChangeSubscription;
		/// <summary>
		/// Null until next/previous needs it, and again after a selection outside it; it is never
		/// refreshed when snapshots change.
		/// </summary>
		private List<SnapshotViewModel> snapshotsForDocument;
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
	}
}
