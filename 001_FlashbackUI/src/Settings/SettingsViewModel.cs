using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Flashback.Application;
using Flashback.Common;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Configuration;
using Flashback.UI.Helpers;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Settings
{
    /// <summary>
    /// The Settings window's model (tray menu "Settings" and the dock panel's Settings button →
    /// UiManager.ShowSettingsDialog, which disables the hotkeys and shows this through
    /// IWindowManager; the view is SettingsView). It edits copies of the history recording settings,
    /// the UI settings (including the three hotkeys) and the space paths; <see cref="Save"/> stores
    /// them with IConfigurationManager.SaveSettings, whose SettingsChanged makes the tray icon and
    /// the dock panel follow (UiManager.ApplyUiSettings), the recorder follow (its auto-refreshed
    /// settings) and the InteractionManager register the hotkeys again. It also lists the open
    /// spaces, and opens, creates, closes and switches spaces through ISpaceManager.
    /// </summary>
    public class SettingsViewModel : Screen
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly ISpaceManager spaceManager;
        private readonly IUiManager uiManager;
        private readonly IViewModelFactory viewModelFactory;
        private readonly IConfigurationManager configurationManager;
        private readonly IInteractionManager interactionManager;

        private HistoryRecordingSettings recordingSettings;
        private UiSettings uiSettings;
        private string personalSpacePath;
        private string historySpacePath;
        private string savedPersonalSpacePath;
        private string savedHistorySpacePath;
        private string statusText;
        private bool isDirty;

        /// <summary>
        /// The hotkeys are off while this window is open (UiManager disabled them before creating
        /// this): saving the UI settings turns them on again; keeping the window open after Apply
        /// turns them off again; closing without saving turns them on (<see cref="EndEditing"/>).
        /// </summary>
        private bool hotkeysDisabled = true;

        public SettingsViewModel(ISpaceManager spaceManager, IUiManager uiManager, IViewModelFactory viewModelFactory,
            IConfigurationManager configurationManager, IInteractionManager interactionManager)
        {
            this.spaceManager = spaceManager;
            this.uiManager = uiManager;
            this.viewModelFactory = viewModelFactory;
            this.configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            this.interactionManager = interactionManager;
            DisplayName = "Flashback Settings";
            Load();
        }

        /// <summary>
        /// Asks the user for a folder: (description, initial folder) → chosen folder or null. The
        /// folder dialog by default; tests replace it.
        /// </summary>
        public Func<string, string, string> PickFolder { get; set; } = FolderPicker.PickFolder;

        #region History recording

        public bool RecordHistory
        {
            get => recordingSettings.RecordHistory;
            set => SetRecording(s => s.RecordHistory, (s, v) => s.RecordHistory = v, value, nameof(RecordHistory));
        }

        public bool RecordWebPages
        {
            get => recordingSettings.RecordWebPages;
            set => SetRecording(s => s.RecordWebPages, (s, v) => s.RecordWebPages = v, value, nameof(RecordWebPages));
        }

        public bool RecordLocalFiles
        {
            get => recordingSettings.RecordLocalFiles;
            set => SetRecording(s => s.RecordLocalFiles, (s, v) => s.RecordLocalFiles = v, value, nameof(RecordLocalFiles));
        }

        public bool RecordEmails
        {
            get => recordingSettings.RecordEmails;
            set => SetRecording(s => s.RecordEmails, (s, v) => s.RecordEmails = v, value, nameof(RecordEmails));
        }

        public bool RecordHiddenFolders
        {
            get => recordingSettings.RecordHiddenFolders;
            set => SetRecording(s => s.RecordHiddenFolders, (s, v) => s.RecordHiddenFolders = v, value, nameof(RecordHiddenFolders));
        }

        /// <summary>How many automatically recorded snapshots the History space keeps (at least 1).</summary>
        public int CaptureHistoryCount
        {
            get => recordingSettings.CaptureHistoryCount;
            set
            {
                if (SetRecording(s => s.CaptureHistoryCount, (s, v) => s.CaptureHistoryCount = v, value, nameof(CaptureHistoryCount)))
                {
                    NotifyValidation();
                }
            }
        }

        /// <summary>After how long a document seen again is recorded again.</summary>
        public TimeSpan AutoRecordedSnapshotRepeatedSaveInterval
        {
            get => recordingSettings.AutoRecordedSnapshotRepeatedSaveInterval;
            set
            {
                if (SetRecording(s => s.AutoRecordedSnapshotRepeatedSaveInterval, (s, v) => s.AutoRecordedSnapshotRepeatedSaveInterval = v, value, nameof(AutoRecordedSnapshotRepeatedSaveInterval)))
                {
                    NotifyOfPropertyChange(() => AutoRecordedSnapshotRepeatedSaveIntervalHours);
                    NotifyValidation();
                }
            }
        }

        /// <summary><see cref="AutoRecordedSnapshotRepeatedSaveInterval"/> in hours, as the view edits it.</summary>
        public double AutoRecordedSnapshotRepeatedSaveIntervalHours
        {
            get => AutoRecordedSnapshotRepeatedSaveInterval.TotalHours;
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value > TimeSpan.MaxValue.TotalHours / 2)
                {
                    return;
                }

                AutoRecordedSnapshotRepeatedSaveInterval = TimeSpan.FromHours(value);
            }
        }

        #endregion

        #region UI and hotkeys

        public bool ShowIconInTaskBar
        {
            get => uiSettings.ShowIconInTaskBar;
            set => SetUi(s => s.ShowIconInTaskBar, (s, v) => s.ShowIconInTaskBar = v, value, nameof(ShowIconInTaskBar));
        }

        public bool ShowStripe
        {
            get => uiSettings.ShowStripe;
            set => SetUi(s => s.ShowStripe, (s, v) => s.ShowStripe = v, value, nameof(ShowStripe));
        }

        public bool MakeSnapshotOnTrayDoubleClick
        {
            get => uiSettings.MakeSnapshotOnTrayDoubleClick;
            set => SetUi(s => s.MakeSnapshotOnTrayDoubleClick, (s, v) => s.MakeSnapshotOnTrayDoubleClick = v, value, nameof(MakeSnapshotOnTrayDoubleClick));
        }

        public bool MakeSnapshotOnClipboardDoubleCopy
        {
            get => uiSettings.MakeSnapshotOnClipboardDoubleCopy;
            set => SetUi(s => s.MakeSnapshotOnClipboardDoubleCopy, (s, v) => s.MakeSnapshotOnClipboardDoubleCopy = v, value, nameof(MakeSnapshotOnClipboardDoubleCopy));
        }

        /// <summary>The keys of "Make snapshot"; null for none. A new HotKey object replaces the old one (the settings' copies share them).</summary>
        public HotKey CaptureSilentHotKey
        {
            get => uiSettings.CaptureSilentHotKey;
            set => SetHotKey(s => s.CaptureSilentHotKey, (s, v) => s.CaptureSilentHotKey = v, value, nameof(CaptureSilentHotKey));
        }

        /// <summary>The keys of "Make snapshot with note"; null for none.</summary>
        public HotKey CaptureWithNoteHotKey
        {
            get => uiSettings.CaptureWithNoteHotKey;
            set => SetHotKey(s => s.CaptureWithNoteHotKey, (s, v) => s.CaptureWithNoteHotKey = v, value, nameof(CaptureWithNoteHotKey));
        }

        /// <summary>The keys of "Insert reference"; null for none.</summary>
        public HotKey InsertReferenceHotKey
        {
            get => uiSettings.InsertReferenceHotKey;
            set => SetHotKey(s => s.InsertReferenceHotKey, (s, v) => s.InsertReferenceHotKey = v, value, nameof(InsertReferenceHotKey));
        }

        #endregion

        #region Space paths and open spaces

        /// <summary>The folder of the Personal space (used from the next start).</summary>
        public string PersonalSpacePath
        {
            get => personalSpacePath;
            set
            {
                if (value == personalSpacePath) return;
                personalSpacePath = value;
                NotifyOfPropertyChange(() => PersonalSpacePath);
                NotifyOfPropertyChange(() => SpacePathsChanged);
                MarkDirty();
                NotifyValidation();
            }
        }

        /// <summary>The folder of the History space (used from the next start).</summary>
        public string HistorySpacePath
        {
            get => historySpacePath;
            set
            {
                if (value == historySpacePath) return;
                historySpacePath = value;
                NotifyOfPropertyChange(() => HistorySpacePath);
                NotifyOfPropertyChange(() => SpacePathsChanged);
                MarkDirty();
                NotifyValidation();
            }
        }

        /// <summary>True when a space path differs from the stored one: it applies after a restart.</summary>
        public bool SpacePathsChanged =>
            !SamePath(PersonalSpacePath, savedPersonalSpacePath) || !SamePath(HistorySpacePath, savedHistorySpacePath);

        #endregion

        #region State

        /// <summary>True when something was changed since the window opened or was last saved.</summary>
        public bool IsDirty
        {
            get => isDirty;
            private set
            {
                if (value == isDirty) return;
                isDirty = value;
                NotifyOfPropertyChange(() => IsDirty);
            }
        }

        /// <summary>What prevents saving (the first problem), or null.</summary>
        public string ValidationMessage => Validate().FirstOrDefault();

        public bool CanSave => ValidationMessage == null;

        /// <summary>The outcome of the last save ("Saved." or why it failed); null before.</summary>
        public string StatusText
        {
            get => statusText;
            private set
            {
                if (value == statusText) return;
                statusText = value;
                NotifyOfPropertyChange(() => StatusText);
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Stores the edited settings: history recording, UI (with the hotkeys, which the
        /// InteractionManager then registers again), and the space paths when they changed. Each
        /// save raises SettingsChanged. Returns false (and stores nothing) when a value is not
        /// valid.
        /// </summary>
        public bool Save()
        {
            var problem = ValidationMessage;
            if (problem != null)
            {
                StatusText = problem;
                return false;
            }

            try
            {
                configurationManager.SaveSettings(recordingSettings);

                // Saving the UI settings makes the InteractionManager register the hotkeys again.
                hotkeysDisabled = false;
                configurationManager.SaveSettings(uiSettings);

                if (SpacePathsChanged)
                {
                    SaveSpacePaths();
                }

                EventLogger.Log("UI.SettingsSaved", new
                    {
                        recordingSettings.RecordHistory,
                        uiSettings.ShowStripe,
                        uiSettings.ShowIconInTaskBar,
                        SpacePathsChanged
                    });

                // Later edits work on fresh copies, so the stored objects stay as saved.
                Load();
                StatusText = "Saved.";
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Saving the settings failed");
                StatusText = "The settings could not be saved: " + ex.Message;
                return false;
            }
        }

        /// <summary>Saves and keeps the window open; the hotkeys stay off while it is open.</summary>
        public bool Apply()
        {
            var saved = Save();
            if (saved)
            {
                DisableHotkeys();
            }

            return saved;
        }

        /// <summary>Saves and closes the window (the hotkeys work again); stays open when saving failed.</summary>
        public IResult Ok()
        {
            return Save() ? new CloseResult() : null;
        }

        /// <summary>Closes the window without saving; the hotkeys work again once it is closed.</summary>
        public IResult Cancel()
        {
            return new CloseResult();
        }

        public void BrowsePersonalSpacePath()
        {
            var folder = PickFolder?.Invoke("Folder of the Personal space", PersonalSpacePath);
            if (folder != null)
            {
                PersonalSpacePath = folder;
            }
        }

        public void BrowseHistorySpacePath()
        {
            var folder = PickFolder?.Invoke("Folder of the History space", HistorySpacePath);
            if (folder != null)
            {
                HistorySpacePath = folder;
            }
        }

        /// <summary>
        /// Ends the editing when the window closes (Screen deactivation with close, or the view's
        /// Closed): unless the last action saved, turns the hotkeys on again. Runs once.
        /// </summary>
        public void EndEditing()
        {
            if (hotkeysDisabled)
            {
                hotkeysDisabled = false;
                EnableHotkeys();
            }
        }

        protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            if (close)
            {
                EndEditing();
            }

            return base.OnDeactivateAsync(close, cancellationToken);
        }

        #endregion

        /// <summary>
        /// Takes fresh copies of the stored settings to edit. The space paths are read from the
        /// stored SpaceSettings (which the SpaceManager filled in at start).
        /// </summary>
        private void Load()
        {
            recordingSettings = (HistoryRecordingSettings)configurationManager.GetOrCreateSettings<HistoryRecordingSettings>().Clone();
            uiSettings = (UiSettings)configurationManager.GetOrCreateSettings<UiSettings>().Clone();
            var spaceSettings = configurationManager.GetOrCreateSettings<SpaceSettings>();
            savedPersonalSpacePath = spaceSettings.PersonalSpacePath;
            savedHistorySpacePath = spaceSettings.HistorySpacePath;
            personalSpacePath = savedPersonalSpacePath;
            historySpacePath = savedHistorySpacePath;
            IsDirty = false;
            Refresh();
        }

        /// <summary>
        /// The SpaceManager keeps the SpaceSettings object it got at start and stores it again when
        /// it stops, so the paths are changed on that same (shared) object, not on a copy.
        /// </summary>
        private void SaveSpacePaths()
        {
            var spaceSettings = configurationManager.GetOrCreateSettings<SpaceSettings>();
            spaceSettings.PersonalSpacePath = NormalizePath(PersonalSpacePath);
            spaceSettings.HistorySpacePath = NormalizePath(HistorySpacePath);
            configurationManager.SaveSettings(spaceSettings);
        }

        private IEnumerable<string> Validate()
        {
            if (recordingSettings.CaptureHistoryCount < 1)
            {
                yield return "The History space must keep at least 1 recorded document.";
            }

            if (recordingSettings.AutoRecordedSnapshotRepeatedSaveInterval <= TimeSpan.Zero)
            {
                yield return "The time after which a document is recorded again must be more than 0.";
            }

            var hotKeys = new[]
                {
                    Tuple.Create("Make snapshot", uiSettings.CaptureSilentHotKey),
                    Tuple.Create("Make snapshot with note", uiSettings.CaptureWithNoteHotKey),
                    Tuple.Create("Insert reference", uiSettings.InsertReferenceHotKey)
                }
                .Where(h => h.Item2 != null)
                .ToArray();
            for (var i = 0; i < hotKeys.Length; i++)
            {
                for (var j = i + 1; j < hotKeys.Length; j++)
                {
                    if (SameKeys(hotKeys[i].Item2, hotKeys[j].Item2))
                    {
                        yield return string.Format("\"{0}\" and \"{1}\" have the same keys.", hotKeys[i].Item1, hotKeys[j].Item1);
                    }
                }
            }

            // The stored paths are the SpaceManager's; only paths the user changed are checked.
            if (!SpacePathsChanged)
            {
                yield break;
            }

            if (string.IsNullOrWhiteSpace(PersonalSpacePath) || string.IsNullOrWhiteSpace(HistorySpacePath))
            {
                yield return "The Personal and the History space need a folder each.";
            }
            else if (SamePath(PersonalSpacePath, HistorySpacePath))
            {
                yield return "The Personal and the History space need different folders.";
            }
            else if (!IsRootedPath(PersonalSpacePath) || !IsRootedPath(HistorySpacePath))
            {
                yield return "Space folders must be full paths (e.g. C:\\Data\\Personal).";
            }
        }

        private static bool SameKeys(HotKey a, HotKey b)
        {
            return a.Key == b.Key && a.Modifiers == b.Modifiers;
        }

        private static bool IsRootedPath(string path)
        {
            try
            {
                return System.IO.Path.IsPathRooted(path.Trim());
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string NormalizePath(string path)
        {
            return path?.Trim().TrimEnd('\\', '/');
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(NormalizePath(a) ?? string.Empty, NormalizePath(b) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        private void DisableHotkeys()
        {
            if (interactionManager == null)
            {
                return;
            }

            interactionManager.DisableHotkeys();
            hotkeysDisabled = true;
        }

        /// <summary>
        /// IInteractionManager has no "enable": it registers the hotkeys again whenever the UI
        /// settings are saved, so the stored (unchanged) UI settings are saved once more.
        /// </summary>
        private void EnableHotkeys()
        {
            try
            {
                configurationManager.SaveSettings(configurationManager.GetOrCreateSettings<UiSettings>());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot turn the hotkeys on again");
            }
        }

        private bool SetRecording<T>(Func<HistoryRecordingSettings, T> get, Action<HistoryRecordingSettings, T> set, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(get(recordingSettings), value)) return false;
            set(recordingSettings, value);
            NotifyOfPropertyChange(propertyName);
            MarkDirty();
            return true;
        }

        private bool SetUi<T>(Func<UiSettings, T> get, Action<UiSettings, T> set, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(get(uiSettings), value)) return false;
            set(uiSettings, value);
            NotifyOfPropertyChange(propertyName);
            MarkDirty();
            return true;
        }

        private void SetHotKey(Func<UiSettings, HotKey> get, Action<UiSettings, HotKey> set, HotKey value, string propertyName)
        {
            var current = get(uiSettings);
            if (current == value || (current != null && value != null && SameKeys(current, value))) return;
            // A copy, so that the HotKey object shared with the stored settings is never changed here.
            set(uiSettings, value == null ? null : new HotKey(value.Key, value.Modifiers));
            NotifyOfPropertyChange(propertyName);
            MarkDirty();
            NotifyValidation();
        }

        private void MarkDirty()
        {
            IsDirty = true;
            StatusText = null;
        }

        private void NotifyValidation()
        {
            NotifyOfPropertyChange(() => ValidationMessage);
            NotifyOfPropertyChange(() => CanSave);
        }
    }
}
