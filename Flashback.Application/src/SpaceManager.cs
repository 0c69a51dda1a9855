/*
 * Keeps every open space in a dictionary keyed by space id and tracks the personal, history,
 * active and capture-target spaces among them. Start must run first: it sets the database
 * migration initializer, fills in default personal and history paths under the data folder, and
 * opens personal, the remembered spaces, then history. Stop writes the paths of all open spaces
 * back to settings for the next Start. CopySnapshot moves a snapshot, with its topic, links and
 * data files, from one space's database and file store into another's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Data.Entity;
using System.Threading;
using Caliburn.Micro;
using Flashback.Application.Spaces;
using Flashback.Application.Spaces.Migrations;
using Flashback.Common;
using Flashback.Entities;
using Flashback.Entities.DataContext;
using NLog;

namespace Flashback.Application
{
	public class SpaceManager : PropertyChangedBase, ISpaceManager, IAutoSaveable
	{
        private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();
		private readonly IConfigurationManager configurationManager;
		private readonly Dictionary<Guid, ISpace> spaces;
		/// <summary>
		/// Which space is shown; the capture target follows it except when it is the history space.
		/// </summary>
		private ISpace activeSpace;
		private SpaceSettings spaceSettings;

		public SpaceManager(IConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
			this.spaces = new Dictionary<Guid, ISpace>();
		}

		public void Start()
		{
            // Sets the migrate-to-latest initializer before any space opens a SpaceDataContext, so
            // each space database is upgraded on first use.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<SpaceDataContext, SpaceDataContextConfiguration>(true));

			this.spaceSettings = this.configurationManager.GetOrCreateSettings<SpaceSettings>();

			Log.Debug("Loading spaces");

			if (string.IsNullOrEmpty(this.spaceSettings.PersonalSpacePath))
			{
				this.spaceSettings.PersonalSpacePath = Path.Combine(this.configurationManager.DataFolder, "Personal");
			}

			if (string.IsNullOrEmpty(this.spaceSettings.HistorySpacePath))
			{
				this.spaceSettings.HistorySpacePath = Path.Combine(this.configurationManager.DataFolder, "History");
			}

			this.PersonalSpace = this.OpenLocalSpace(this.spaceSettings.PersonalSpacePath);
			// Setting ActiveSpace here also makes the personal space the first capture target.
			this.ActiveSpace = this.PersonalSpace;

			foreach (var spacePath in this.spaceSettings.OpenLocalSpacePaths.ToArray())
			{
				// The saved list also holds the personal and history paths, because Stop records
				// every open space, so both are skipped to avoid opening them twice.
				if (spacePath == this.spaceSettings.PersonalSpacePath) continue;

                if (spacePath == this.spaceSettings.HistorySpacePath) continue;

				this.OpenLocalSpace(spacePath);
			}

			this.HistorySpace = this.OpenLocalSpace(this.spaceSettings.HistorySpacePath, SpaceType.History);

			// Saved at once so default paths filled in above are kept even if Stop never runs.
			this.configurationManager.SaveSettings(this.spaceSettings);
		}

		public void Stop()
		{
			// The list is rebuilt from the spaces open now, so spaces closed during the session
			// are dropped; HistorySpace is built as a Space, so its path is written too.
			this.spaceSettings.OpenLocalSpacePaths.Clear();

			foreach (var spacePath in this.Spaces
				.OfType<Space>()
				.Select(s => s.LocalPath))
			{
				this.spaceSettings.OpenLocalSpacePaths.Add(spacePath);
			}

			this.spaceSettings.PersonalSpacePath = ((Space)this.PersonalSpace).LocalPath;

			this.configurationManager.SaveSettings(this.spaceSettings);
		}

		public ISpace ActiveSpace
		{
			get { return this.activeSpace; }
			set
			{
				if (Equals(value, this.activeSpace)) return;

				this.activeSpace = value;

				// Choosing the history space leaves CaptureTargetSpace on the previous non-history
				// space, e.g. Personal stays the capture target while History is viewed.
				if (value != null && value.SpaceType != SpaceType.History)
				{
					this.CaptureTargetSpace = value;
				}

				this.NotifyOfPropertyChange(() => this.ActiveSpace);
			}
		}

		public ISpace CaptureTargetSpace
		{
			get;
			private set;
		}

		public ISpace PersonalSpace
		{
			get;
			private set;
		}

		public ISpace HistorySpace
		{
			get;
			private set;
		}

		public ISpace GetSpace(Guid spaceId)
		{
			// An id with no open space makes the dictionary indexer throw KeyNotFoundException.
			return this.spaces[spaceId];
		}

		public event EventHandler<ValueEventArgs<ISpace>> SpaceOpened;

		public event EventHandler<ValueEventArgs<ISpace>> SpaceClosing;

		public IEnumerable<ISpace> Spaces
		{
			get { return this.spaces.Values; }
		}

		public ISpace OpenLocalSpace(string spacePath)
		{
			return this.OpenLocalSpace(spacePath, SpaceType.Other);
		}

		public void CloseSpace(ISpace space)
		{
			if (space == this.PersonalSpace)
				throw new InvalidOperationException("Cannot close personal space");

		    if (space == this.HistorySpace)
		        throw new InvalidOperationException("Cannot close history space");

			// SpaceClosing is raised before Dispose so handlers can still use the space; it leaves
			// the dictionary only after disposal.
			this.RaiseEvent(this.SpaceClosing, new ValueEventArgs<ISpace>(space));
			space.Dispose();

			this.spaces.Remove(space.Id);
		}

		/// <summary>
		/// Version 3 spaces keep snapshots, not the documents of the version 2 model: snapshots are
		/// copied with CopySnapshot.
		/// </summary>
		public void MoveDocument(Flashback.Entities.Old.Document document, ISpace fromSpace, ISpace toSpace)
		{
			throw new NotSupportedException("Version 2 documents are not kept in version 3 spaces");
		}

		public void CopySnapshot(Snapshot snapshot, ISpace fromSpace, ISpace toSpace, bool includeRelatedAutoRecording)
		{
			Log.Debug("Copying snapshot '{0}' from space '{1}' to '{2}'", Obfuscator.Encode(snapshot.ToString(), 8), Obfuscator.Encode(fromSpace.ToString(), 8), Obfuscator.Encode(toSpace.ToString(), 8));

			using (var measurement = new TimeMeasurement(null))
			{
				using (var source = fromSpace.GetReadOnlyDataContext())
				using (var target = toSpace.GetReadWriteDataContext())
				{
					// Read into a local so the query below compares against a plain value rather
					// than the snapshot object.
					var primaryUriHash = snapshot.PrimaryUriHash;

					// The snapshot itself plus, if asked, auto-recorded snapshots of its topic
					// (none when it has none) that have no locator with its primary URI hash.
					var snapshots = source.SnapshotWithLocators
						.Where(s => s.Id == snapshot.Id || (includeRelatedAutoRecording && snapshot.TopicId != null && s.TopicId == snapshot.TopicId && s.IsAutoRecorded && !s.Locators.Any(l => l.UriHash == primaryUriHash)))
						.AsNoTracking();

					// Still a deferred query, so the links query below runs it inside the database
					// as a subquery.
					var snapshotLocators = snapshots
						.SelectMany(s => s.Locators)
						.Select(l => l.UriHash);

					var links = source.Links.Where(l => snapshotLocators.Contains(l.SourceUriHash) || snapshotLocators.Contains(l.TargetUriHash))
						.AsNoTracking()
						.ToArray();

					// Only here are the chosen snapshots loaded, once, for the topic, snapshot and
					// file steps below.
					var relatedSnapshots = snapshots.ToArray();

					var topicIds = relatedSnapshots.Where(s => s.TopicId != null).Select(s => s.TopicId.Value).ToArray();
					// Topics of the copied snapshots are added to the target first, and only where
					// no topic with the same Id is already there.
					target.Topics.AddIfNotExist(source.Topics.Where(t => topicIds.Contains(t.Id)).AsNoTracking().ToArray(), t => t.Id);

					// Snapshots and links the target already holds, as judged by their equality,
					// are left out.
					target.Snapshots.AddRange(relatedSnapshots.Except(target.Snapshots));

					target.Links.AddRange(links.Except(target.Links));

					var dataHashes = relatedSnapshots.SelectMany(s => s.GetDataHashes());

					if (fromSpace.DataStore != null)
					{
						// Files are copied by content hash and skipped when the target store
						// already has that hash, so a file shared by several snapshots is copied
						// once.
						foreach (var dataHash in dataHashes)
						{
							if (!toSpace.DataStore.FileWithHashExists(dataHash))
							{
								string extension;
								using (var stream = fromSpace.DataStore.OpenReadOnlyFileByHash(dataHash, out extension))
								{
									// The save is waited for before the stream is disposed.
									toSpace.DataStore.SaveFileAsync(stream, extension, CancellationToken.None).Wait();
								}
							}
						}
					}

					// Database rows are committed only after the files have been copied.
					target.SaveChanges();
				}

				Log.Debug("Snapshot copied in {0:N0} ms", measurement.Elapsed.TotalMilliseconds);
			}
		}

		public ISpace CreateLocalSpace(string localPath)
		{
			return this.OpenLocalSpace(localPath);
		}

		private ISpace OpenLocalSpace(string spacePath, SpaceType spaceType)
		{
			Space space;
			if (spaceType == SpaceType.History)
			{
				space = new HistorySpace(spacePath, Path.Combine(this.configurationManager.DataFolder, "Index"), this.configurationManager, this);
			}
			else
			{
				space = new Space(spacePath, Path.Combine(this.configurationManager.DataFolder, "Index"), this.configurationManager);
			}

			// Initialize runs before the space is put in the dictionary; a second space with the
			// same Id makes Dictionary.Add throw ArgumentException, after Initialize has already
			// run.
			space.Initialize();

			this.spaces.Add(space.Id, space);

			Log.Debug("Notifying about opened space");

			// SpaceOpened fires only once the space is initialized and listed in Spaces.
			this.RaiseEvent(this.SpaceOpened, new ValueEventArgs<ISpace>(space));

			return space;
		}

		/// <summary>
		/// Nothing to save; the space settings are written by Start and Stop.
		/// </summary>
		public void Save()
		{
		}
	}
}
