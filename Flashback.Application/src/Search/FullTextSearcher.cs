/*
 * Keeps a Lucene full-text index of a space's snapshots and of the text of their stored files, and
 * answers searches against it. Start opens the index directory, or rebuilds it, and queues every
 * snapshot newer than the revision recorded in the index. It then starts one worker task that
 * drains a blocking queue of index actions. Change notifications and a ten-minute timer only
 * enqueue store, remove or merge actions, so writes go through that worker. Searches open their
 * own readers on the shared directory and map hits back to snapshots from a read-only data
 * context. The returned results keep their reader until disposed and build highlighted fragments
 * on demand. Start must run before any other member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Contexts.Cleanup;
using Flashback.Entities.DataContext;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Snowball;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Search.VectorHighlight;
using Lucene.Net.Store;
using NLog;
using Directory = System.IO.Directory;
using FileInfo = System.IO.FileInfo;
using Lucene.Net.Analysis.Core;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Flashback.Application.Search
{
	/// <summary>
	/// One index holds three kinds of document, told apart by the stored Type field: one per
	/// snapshot keyed by Snapshot.Id, one per distinct file content keyed by Content.Hash, and a
	/// single metadata document holding LastRevision.
	/// </summary>
	public class FullTextSearcher : IFullTextSearcher, IService
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Static, so worker actions of every instance in the process run one at a time, not just
		/// the actions of this searcher.
		/// </summary>
		private static readonly object GlobalIndexerTaskLock = new object();

		private readonly Analyzer analyzer;
		private readonly string indexFolderPath;
		private readonly ISpace space;
		private readonly CompositeDisposable subscriptions = new CompositeDisposable();
		/// <summary>
		/// Work queue that only WorkerThreadMethod consumes. Start, SpaceOnChanged and the optimize
		/// timer add to it.
		/// </summary>
		private readonly BlockingCollection<Action> workerThreadActions = new BlockingCollection<Action>();
		/// <summary>
		/// Count of index changes since the last merge. Store and remove raise it and OptimizeIndex
		/// resets it, while the timer thread reads it, hence volatile.
		/// </summary>
		private volatile int changesSinceLastOptimize;
		/// <summary>
		/// Assigned only in Start, and every other member reads it, so none may be called before
		/// Start.
		/// </summary>
		private Lucene.Net.Store.Directory luceneIndexDirectory;
		private Task workerTask;

		public FullTextSearcher(string indexFolderPath, ISpace space)
		{
			Contract.Requires(!String.IsNullOrEmpty(indexFolderPath));

			this.indexFolderPath = indexFolderPath;
			this.space = space;
			// The same analyzer parses queries and, through OpenWriter, indexes documents, so
			// query terms are stemmed and stop-word filtered exactly like indexed terms.
			this.analyzer = new SnowballAnalyzer(Version.LUCENE_30, "English", StopAnalyzer.ENGLISH_STOP_WORDS_SET);
		}

		public void Start()
		{
			// Allows up to three attempts. Each failure deletes and recreates the folder, so later
			// attempts start from an empty index, and the third failure is rethrown.
			const int maxReadRetries = 2;
			IndexMetadata metadata = null;

			for(int i = 0; i <= maxReadRetries; i++)
			{
				try
				{
					luceneIndexDirectory = FSDirectory.Open(indexFolderPath);
					// Opening and closing a writer creates the index files in an empty folder, so
					// the reader below can open. A damaged index throws here or on the reader and
					// goes to the rebuild path.
					using(OpenWriter())
					{}
					using(DirectoryReader reader = DirectoryReader.Open(luceneIndexDirectory))
					{
						// A fresh index has no metadata document, so LastRevision is 0 and every
						// snapshot with a positive revision is queued.
						metadata = GetIndexMetadata(new IndexSearcher(reader));
					}
					break;
				}
				catch(Exception ex)
				{
					Log.Error(ex, "Failed to open search index. Re-building");
					// The directory is disposed before its folder is deleted, so its open files
					// are released first.
					luceneIndexDirectory?.Dispose();
					Directory.Delete(indexFolderPath, true);
					Directory.CreateDirectory(indexFolderPath);
					if(i == maxReadRetries)
					{
						/* Rethrow exception on last attempt */
						throw;
					}
				}
			}

			using(SpaceDataContext context = space.GetReadOnlyDataContext())
			{
				// The loop either assigns metadata and breaks or rethrows, so metadata is set
				// here. Example: a stored LastRevision of 40 selects only snapshots at revision 41
				// or higher.
				var snapshotsToIndex = context.SnapshotWithLocators.Where(s => s.LastChangeInfo.Revision > metadata.LastRevision).AsNoTracking().ToArray();
				if(snapshotsToIndex.Any())
				{
					Log.Info("Adding {0} snapshots to index queue", snapshotsToIndex.Length);
					// Queued before the worker starts, so this catch-up batch runs ahead of any
					// change notification.
					workerThreadActions.Add(() => StoreSnapshots(snapshotsToIndex));
				}
			}

			workerTask = Task.Factory.StartNew(WorkerThreadMethod);
			// Both subscriptions go into the CompositeDisposable that Stop disposes before
			// completing the queue.
			space.SpaceChangedObservable.SubscribeWithExceptionLog(Log, SpaceOnChanged).DisposeWith(subscriptions);
			Observable.Interval(TimeSpan.FromMinutes(10))
				.SubscribeWithExceptionLog(Log, l =>
				{
					// The merge is only enqueued after changes, so an idle index is not rewritten
					// every ten minutes.
					if(changesSinceLastOptimize > 0)
					{
						workerThreadActions.Add(OptimizeIndex);
					}
				}).DisposeWith(subscriptions);
		}

		public void Stop()
		{
			// Subscriptions are disposed first so no new action is added to the collection after
			// adding is completed.
			subscriptions.Dispose();
			workerThreadActions.CompleteAdding();
			try
			{
				// The worker runs the actions still queued and then ends; the wait is capped at three
				// seconds, after which the directory is closed regardless.
				workerTask.Wait(TimeSpan.FromSeconds(3));
			}
			catch(Exception ex)
			{
				Log.Debug(ex, "Stop exception");	
			}
			luceneIndexDirectory.Dispose();
		}

		public Task<ISearchResults> FindDocuments(string searchTerm, int maxCount, CancellationToken cancellationToken)
		{
			return Task.Run<ISearchResults>(() =>
			{
				var stopwatch = new TimeMeasurement("Searching " + space.Name);
				cancellationToken.ThrowIfCancellationRequested();
				Query query = GetQuery(searchTerm);

				/* since searcher is returned it will be disposed by caller */
				IndexSearcher searcher = new IndexSearcher(DirectoryReader.Open(luceneIndexDirectory));
				try
				{
					// maxCount caps the hits scored by relevance, and the later steps only ever
					// see these hits.
					TopDocs results = searcher.Search(query, null, maxCount);
					stopwatch.TrackActionCompleted("IndexSearch");
					cancellationToken.ThrowIfCancellationRequested();

					/* Load stored fields needed for matching the document to our data context */
					var fieldSelector = new HashSet<string> {"Type", "Snapshot.Id", "Content.Hash"};
					var resultArray = results.ScoreDocs.Select(d =>
					{
						Document doc = searcher.Doc(d.Doc, fieldSelector);
						// Type is stored as the enum's integer text. It decides which key is read:
						// a snapshot hit gives its Guid, and a content hit gives its hash.
						var docType = (LuceneDocumentType)int.Parse(doc.Get("Type"));
						return new
						{
							DocumentId = d.Doc,
							DocumentType = docType,
							SnapshotId = docType == LuceneDocumentType.Snapshot ? new Guid(doc.Get("Snapshot.Id")) : Guid.Empty,
							ContentHash = docType == LuceneDocumentType.Content ? doc.Get("Content.Hash") : null
						};
					}).ToArray();
					stopwatch.TrackActionCompleted("CheckDocs");

					using(SpaceDataContext context = space.GetReadOnlyDataContext())
					{
						var snapshotIds = resultArray.Where(d => d.DocumentType == LuceneDocumentType.Snapshot).Select(d => d.SnapshotId).ToArray();
						var contentHashes = resultArray.Where(d => d.DocumentType == LuceneDocumentType.Content).Select(d => d.ContentHash).ToArray();
						cancellationToken.ThrowIfCancellationRequested();
						// Loads snapshots that match a snapshot hit by id or a content hit by
						// hash. They are ordered newest revision first and grouped by content
						// hash, or by id when there is none, keeping one per group. Example: three
						// snapshots sharing hash H at revisions 5, 9 and 7 give only the revision
						// 9 one. Groups come out in order of first appearance, so results are
						// ordered by revision, not by Lucene score.
						var snapshots = context.Snapshots.AsNoTracking()
							.Where(s => snapshotIds.Contains(s.Id) || contentHashes.Contains(s.DocumentContentHash)).Include(s => s.Locators)
							.ToArray().OrderByDescending(s => s.LastChangeInfo.Revision).GroupBy(s => s.DocumentContentHash ?? s.Id.ToString()).Select(g => g.FirstOrDefault())
							.ToArray();
						stopwatch.TrackActionCompleted("LoadSnapshots");
						cancellationToken.ThrowIfCancellationRequested();
						// Content hits carry Guid.Empty and snapshot hits carry a null hash, so
						// each lookup only gets useful matches from its own kind of hit.
						var snapshotIdLookup = resultArray.ToLookup(s => s.SnapshotId);
						var contentHashLookup = resultArray.ToLookup(s => s.ContentHash);
						var finalResultArray = snapshots.Select(s =>
						{
							var record = new SearchResultRecord { Snapshot = s };
							// A snapshot's own hit wins over a content hit on its file, so its
							// highlight comes from the snapshot fields.
							var meta = snapshotIdLookup.Contains(s.Id) ? snapshotIdLookup[s.Id].FirstOrDefault() :
								s.DocumentContentHash != null && contentHashLookup.Contains(s.DocumentContentHash) ? contentHashLookup[s.DocumentContentHash].FirstOrDefault() :
								null;
							record.DocumentId = meta.DocumentId;
							record.DocumentType = meta.DocumentType;
							return record;
						}).ToArray();
						stopwatch.TrackActionCompleted("BuildRecords");
						Log.Debug(stopwatch);
						// The searcher and its reader now belong to SearchResults. The caller
						// releases them by disposing the results.
						return new SearchResults(finalResultArray, query, searcher);
					}
				}
				catch
				{
					// Cancelled or failed before the results take the searcher over: it is released here.
					searcher.IndexReader.Dispose();
					throw;
				}
			}, cancellationToken);
		}

		public bool HasSearchResults(string searchTerm)
		{
			Query query = GetQuery(searchTerm);
			using(var reader = DirectoryReader.Open(luceneIndexDirectory))
			{
				var searcher = new IndexSearcher(reader);
				// Only one hit is fetched, but TotalHits still counts every match. Query syntax
				// errors from GetQuery reach the caller.
				TopDocs results = searcher.Search(query, 1);
				return results.TotalHits > 0;
			}
		}

		public void RemoveSnapshot(Snapshot[] snapshots)
		{
			using(var writer = OpenWriter())
			{
				// Ids use the "N" format, 32 hex digits without hyphens, the same form
				// StoreSnapshots writes, so these terms match the stored Snapshot.Id.
				writer.DeleteDocuments(snapshots.Select(s => new Term("Snapshot.Id", s.Id.ToString("N"))).ToArray());
				// The reader is opened on the writer after the deletes above, so its searcher no
				// longer sees the deleted snapshot documents.
				using(var reader = DirectoryReader.Open(writer, true))
				{
					var searcher = new IndexSearcher(reader);
					// Snapshots without file content have no hash and need no orphan check.
					var hashes = snapshots.Select(s => s.DocumentContentHash).Where(h => h != null).ToArray();
					var orphanedHashes = new HashSet<string>();
					foreach(var hash in hashes)
					{
						var query = new TermQuery(new Term("Snapshot.DocumentContentHash", hash));
						// A hash referenced only by snapshots of this batch counts as orphaned, and
						// its content document goes.
						if(searcher.Search(query, 1).TotalHits == 0)
						{
							orphanedHashes.Add(hash);
						}
						// Counted once per hash checked, so a batch whose snapshots all lack
						// hashes leaves the counter unchanged.
						changesSinceLastOptimize++;
					}

					if(orphanedHashes.Any())
					{
						Log.Trace("Deleting {0} content hashes", orphanedHashes.Count);
						writer.DeleteDocuments(orphanedHashes.Select(h => new Term("Content.Hash", h)).ToArray());
					}
				}
			}
		}

		public void StoreSnapshots(IEnumerable<Snapshot> snapshots)
		{
			// The reader is opened before the writer, so it sees the index as it was when the call
			// began, not the documents added during this batch.
			using(var reader = DirectoryReader.Open(luceneIndexDirectory))
			using(var writer = OpenWriter())
			{
				var searcher = new IndexSearcher(reader);
				// Starts at 0, so an empty batch never touches the metadata.
				long highestRevision = 0;
				foreach(Snapshot snapshot in snapshots)
				{
					Log.Debug("Updating snapshot {0}", Obfuscator.Encode(snapshot.Title, 8));
					string docId = snapshot.Id.ToString("N");
					var doc = new Document();
					doc.Add(new Field("Type", ((int)LuceneDocumentType.Snapshot).ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED));
					doc.Add(new Field("Snapshot.Id", docId, Field.Store.YES, Field.Index.NOT_ANALYZED));
					// Index-time boost of 3 on the title. It combines with the query-time boost in
					// GetQuery.
					doc.Add(new Field("Snapshot.Title", snapshot.Title ?? "", Field.Store.YES, Field.Index.ANALYZED,
									  Field.TermVector.WITH_POSITIONS_OFFSETS) { Boost = 3 });
					// The dates are indexed as numbers but not stored, so they can be queried but
					// not read back from a hit.
					doc.Add(new Int64Field("Snapshot.Created", snapshot.CreationInfo.Date.Ticks, Field.Store.NO));
					doc.Add(new Int64Field("Snapshot.Changed", snapshot.LastChangeInfo.Date.Ticks, Field.Store.NO));
					// All locator URIs go into one analyzed field, one per line.
					string locatorsValue = String.Join(Environment.NewLine, snapshot.Locators.Select(l => l.UriText));
					doc.Add(new Field("Snapshot.Locators", locatorsValue, Field.Store.YES, Field.Index.ANALYZED));
					if(!String.IsNullOrEmpty(snapshot.SelectionText))
					{
						doc.Add(new Field("Snapshot.Selection", snapshot.SelectionText, Field.Store.YES, Field.Index.ANALYZED,
										  Field.TermVector.WITH_POSITIONS_OFFSETS));
					}
					if(!String.IsNullOrEmpty(snapshot.Notes))
					{
						doc.Add(new Field("Snapshot.Notes", snapshot.Notes, Field.Store.YES, Field.Index.ANALYZED,
										  Field.TermVector.WITH_POSITIONS_OFFSETS));
					}
					if(snapshot.DocumentContentHash != null)
					{
						// File text lives in a separate content document shared by every snapshot
						// with the same hash. The snapshot document carries only the hash, which
						// RemoveSnapshot queries to find remaining references.
						EnsureHashIndexed(snapshot.DocumentContentHash, searcher, writer);
						doc.Add(new Field("Snapshot.DocumentContentHash", snapshot.DocumentContentHash, Field.Store.YES, Field.Index.NOT_ANALYZED));
					}
					// UpdateDocument deletes any document with this Snapshot.Id before adding, so
					// storing a modified snapshot replaces its old document.
					writer.UpdateDocument(new Term("Snapshot.Id", docId), doc);
					highestRevision = Math.Max(highestRevision, snapshot.LastChangeInfo.Revision);
					changesSinceLastOptimize++;
				}
				// The revision only moves forward. Example: stored 50 and a batch maximum of 42
				// leave 50 in place.
				IndexMetadata currentMetadata = GetIndexMetadata(searcher);
				if(highestRevision > currentMetadata.LastRevision)
				{
					currentMetadata.LastRevision = highestRevision;
					SetIndexMetadata(currentMetadata, writer);
				}
			}
		}

		private void OptimizeIndex()
		{
			using(var timeMeasurement = new TimeMeasurement())
			{
				using(var writer = OpenWriter())
				{
					// Merges every segment into one. This is costly, which is why it runs only
					// from the timer and only after changes.
					writer.ForceMerge(1);
				}
				Log.Debug("Optimized index {2} in {0:N0} ms. Changes: {1}", timeMeasurement.Elapsed.TotalMilliseconds, changesSinceLastOptimize,
							  space.Name);
			}
			changesSinceLastOptimize = 0;
		}

		private Query GetQuery(string searchString)
		{
			// Query-time field weights: a title match counts 15 times as much as a match in the
			// file text.
			var boostMap = new Dictionary<string, float>
			{
				{"Snapshot.Title", 15},
				{"Snapshot.Locators", 3},
				{"Snapshot.Selection", 5},
				{"Snapshot.Notes", 5},
				{"Content.Text", 1}
			};
			var queryParser = new MultiFieldQueryParser(Version.LUCENE_30, boostMap.Keys.ToArray(), analyzer, boostMap);
			// AND makes every term required, but each term may match in any field. Example: "tax
			// invoice" matches a snapshot with "tax" in its title and "invoice" in its notes.
			queryParser.DefaultOperator = Operator.AND;
			string text = searchString.Trim();
			return queryParser.Parse(text);
		}

		private IndexMetadata GetIndexMetadata(IndexSearcher indexSearcher)
		{
			// The metadata document is found by its Type alone. With none present, a default
			// LastRevision of 0 is returned.
			var query = new TermQuery(new Term("Type", ((int)LuceneDocumentType.MetaData).ToString()));
			ScoreDoc result = indexSearcher.Search(query, 1).ScoreDocs.FirstOrDefault();
			if(result == null)
			{
				return new IndexMetadata();
			}
			long lastRevision = Int64.Parse(indexSearcher.Doc(result.Doc).Get("LastRevision"));
			return new IndexMetadata { LastRevision = lastRevision };
		}

		private void SetIndexMetadata(IndexMetadata metadata, IndexWriter indexWriter)
		{
			var doc = new Document();
			doc.Add(new Field("Type", ((int)LuceneDocumentType.MetaData).ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED));
			// LastRevision is stored but not indexed: it can be read back but not searched.
			doc.Add(new Field("LastRevision", metadata.LastRevision.ToString(), Field.Store.YES, Field.Index.NO));
			// Keyed on the Type term, so rewriting replaces the single metadata document instead
			// of adding a second one.
			indexWriter.UpdateDocument(new Term("Type", ((int)LuceneDocumentType.MetaData).ToString()), doc);
		}

		private void SpaceOnChanged(SpaceChanges spaceChanges)
		{
			// Removals are queued before updates, and the worker runs actions in queue order.
			if(spaceChanges.Snapshots.Deleted.Any())
			{
				Snapshot[] snapshotsToRemove = spaceChanges.Snapshots.Deleted.ToArray();
				workerThreadActions.Add(() => RemoveSnapshot(snapshotsToRemove));
			}
			// Union drops a snapshot listed as both added and modified, according to Snapshot's
			// equality, so it is stored once.
			Snapshot[] snapshotsToUpdate = spaceChanges.Snapshots.Added.Union(spaceChanges.Snapshots.Modified).ToArray();
			if(snapshotsToUpdate.Any())
			{
				workerThreadActions.Add(() => StoreSnapshots(snapshotsToUpdate));
			}
		}

		private void WorkerThreadMethod()
		{
			// Actions run one at a time in queue order; the loop ends once adding is completed and
			// the queue is empty.
			foreach(Action work in workerThreadActions.GetConsumingEnumerable())
			{
				try
				{
					// The lock is taken per action, so one failing action is logged without
					// stopping the loop, and later actions still run.
					lock(GlobalIndexerTaskLock)
					{
						work();
					}
				}
				catch(Exception ex)
				{
					Log.Error(ex, "Failed to perform worker action");
				}
			}
		}

		private void EnsureHashIndexed(string hash, IndexSearcher searcher, IndexWriter writer)
		{
			var query = new TermQuery(new Term("Content.Hash", hash));
			// Content already in the index, as the searcher saw it at batch start, is not read
			// again.
			if(searcher.Search(query, 1).TotalHits > 0)
			{
				return;
			}
			string textContents = GetFileTextContents(hash);
			// With no readable text no content document is written, but the snapshot document
			// still records the hash.
			if(textContents == null)
			{
				return;
			}
			var doc = new Document();
			doc.Add(new Field("Type", ((int)LuceneDocumentType.Content).ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED));
			doc.Add(new Field("Content.Hash", hash, Field.Store.YES, Field.Index.NOT_ANALYZED));
			doc.Add(new Field("Content.Text", textContents, Field.Store.YES, Field.Index.ANALYZED, Field.TermVector.WITH_POSITIONS_OFFSETS));
			// Keyed on the hash, so two snapshots of one batch with the same new content leave one
			// content document, not two.
			writer.UpdateDocument(new Term("Content.Hash", hash), doc);
		}

		private string GetFileTextContents(string hash)
		{
			string value = null;
			string filePath = null;
			try
			{
				filePath = space.DataStore.GetFilePath(hash);
				if(filePath == null)
				{
					Log.Warn("File content not found. Hash: {0}", hash);
					return null;
				}
				// The size limit is 100 * 1024 * 1024 = 104,857,600 bytes. Larger files yield null
				// and get no content document.
				long fileSize = new FileInfo(filePath).Length;
				/* limit to 100 MB until further notice */
				if(fileSize > 100 * 1024 * 1024)
				{
					Log.Warn("File too large to be indexed. Hash: {0}. Size: {1:N0}", hash, fileSize);
					return null;
				}
				bool supported;
				// supported is false for file types the IFilter reader cannot handle. Their text
				// stays null and only a debug line is logged.
				using(var reader = IFilterReader.FilterReader.CreateForFile(filePath, out supported))
				{
					if(supported)
					{
						Task<string> contentsTask = reader.ReadToEndAsync();
						// A read gets at most one minute. The exception thrown on timeout is
						// caught below, so the method returns null and the rest of the batch
						// continues.
						if(!contentsTask.Wait(TimeSpan.FromMinutes(1)))
						{
							string message = "Failed to read file with extension "
								+ String.Format("{0} of size {1:N0} in time", PathUtils.GetExtensionWithoutDot(filePath), fileSize);
							Log.Error(message);
							throw new InvalidOperationException(message);
						}
						value = contentsTask.Result;
					}
					else
					{
						Log.Debug("File '{0}' cannot be indexed by IFilter", Obfuscator.Encode(filePath, 8));
					}
				}
			}
			catch(Exception ex)
			{
				Log.Warn("File '{1}' cannot be indexed by IFilter. Exception: {0}", ex, Obfuscator.Encode(filePath, 8));
			}
			return value;
		}

		private IndexWriter OpenWriter()
		{
			// No maximum field length is set, so every term of long file text is kept; a limited
			// length would drop terms past its cap.
			return new IndexWriter(luceneIndexDirectory, new IndexWriterConfig(Version.LUCENE_48, analyzer));
		}

		#region Nested type: IndexMetadata

		/// <summary>
		/// In-memory form of the index's metadata document. LastRevision is the highest snapshot
		/// revision indexed so far.
		/// </summary>
		private class IndexMetadata
		{
			public long LastRevision { get; set; }
		}

		#endregion

		#region Nested type: SearchResults

		/// <summary>
		/// Search results that own the reader they were found with. They page through records and
		/// build highlights lazily, once per record.
		/// </summary>
		private class SearchResults : ISearchResults
		{
			private readonly FastVectorHighlighter highlighter;
			private readonly Query query;
			private readonly SearchResultRecord[] results;
			private readonly IndexSearcher searcher;

			public SearchResults(SearchResultRecord[] results, Query query, IndexSearcher searcher)
			{
				this.results = results;
				this.query = query;
				this.searcher = searcher;
				var simpleFragmentsBuilder = new SimpleFragmentsBuilder(new[] { "<b>" }, new[] { "</b>" });
				var simpleFragListBuilder = new SimpleFragListBuilder();
				// The fast vector highlighter reads term vectors, which is why the highlighted
				// fields are indexed WITH_POSITIONS_OFFSETS. Matches are wrapped in <b> and </b>.
				this.highlighter = new FastVectorHighlighter(true, false, simpleFragListBuilder, simpleFragmentsBuilder);
			}

			public int Count
			{
				get { return results.Length; }
			}

			public void Dispose()
			{
				/* Must be called since this owns the searcher */
				searcher.IndexReader.Dispose();
			}

			public Task<SearchResult[]> GetResults(int offset, int count)
			{
				return Task.Run(() => results.Skip(offset).Take(count).Select(r =>
				{
					// The highlight is cached on the record, so requesting a page again does not
					// rerun the highlighter. An offset past the end gives an empty array.
					r.HighlightText = r.HighlightText ?? GetHighlightedText(query, searcher, r.DocumentId, r.DocumentType, highlighter, CancellationToken.None);
					return new SearchResult { Snapshot = r.Snapshot, HighlightedText = r.HighlightText };
				}).ToArray());
			}

			private string GetHighlightedText(Query query, IndexSearcher searcher, int docIndex, LuceneDocumentType docType, FastVectorHighlighter highlighter, CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var fieldQuery = highlighter.GetFieldQuery(query, searcher.IndexReader);
				string highlightText;
				// Snapshot fields are tried in a fixed order, and the first field with a fragment
				// wins.
				if(docType == LuceneDocumentType.Snapshot)
				{
					highlightText = GetTextHighlight(fieldQuery, "Snapshot.Notes", searcher, docIndex, highlighter, cancellationToken);
					if(highlightText == null)
					{
						highlightText = GetTextHighlight(fieldQuery, "Snapshot.Selection", searcher, docIndex, highlighter, cancellationToken);
					}
					if(highlightText == null)
					{
						highlightText = GetTextHighlight(fieldQuery, "Snapshot.DocumentText", searcher, docIndex, highlighter, cancellationToken);
					}
				}
				else if(docType == LuceneDocumentType.Content)
				{
					highlightText = GetTextHighlight(fieldQuery, "Content.Text", searcher, docIndex, highlighter, cancellationToken);
				}
				else
				{
					throw new ArgumentException("docType");
				}

				return highlightText;
			}

			private string GetTextHighlight(FieldQuery query, string fieldName, IndexSearcher searcher, int docId, FastVectorHighlighter highlighter, CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Takes up to two fragments of about 150 characters. They are joined with " ... "
				// and flattened to a single line.
				var best = highlighter.GetBestFragments(query, searcher.IndexReader, docId, fieldName, 150, 2);
				if(best != null && best.Length > 0)
				{
					string value = string.Join(" ... ", best);
					cancellationToken.ThrowIfCancellationRequested();
					return TextProcessingUtils.GetSingleLineCleanedUpText(value);
				}
				/* Search match was not in this field */
				return null;
			}
		}

		#endregion

		#region Nested type: SearchResultRecord

		/// <summary>
		/// DocumentId is a Lucene document number, which is only meaningful with the reader held by
		/// SearchResults.
		/// </summary>
		private class SearchResultRecord
		{
			public int DocumentId { get; set; }
			public Snapshot Snapshot { get; set; }
			public string HighlightText { get; set; }
			public LuceneDocumentType DocumentType { get; set; }
		}

		#endregion
	}
}
