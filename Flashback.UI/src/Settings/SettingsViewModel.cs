using System;
using System.Collections.Generic;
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
    /// IWindowManager; the view is SettingsView). It edits copies of the history recording settings
    /// and the UI settings (including the three hotkeys); <see cref="Save"/> stores them with
    /// IConfigurationManager.SaveSettings, whose SettingsChanged makes the tray icon and the dock
    /// panel follow (UiManager.ApplyUiSettings), the recorder follow (its auto-refreshed settings)
    /// and the InteractionManager register the hotkeys again.
    /// </summary>
    public class SettingsViewModel : Screen
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IInteractionManager interactionManager;

        private HistoryRecordingSettings recordingSettings;
        private UiSettings uiSettings;

        /// <summary>
        /// The hotkeys are off while this window is open (UiManager disabled them before creating
        /// this): saving the UI settings turns them on again; closing without saving turns them on
        /// (<see cref="EndEditing"/>).
        /// </summary>
        private bool hotkeysDisabled = true;

        public SettingsViewModel(ISpaceManager spaceManager, IUiManager uiManager, IViewModelFactory viewModelFactory,
            IConfigurationManager configurationManager, IInteractionManager interactionManager)
        {
            this.configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            this.interactionManager = interactionManager;
            DisplayName = "Flashback Settings";
            Load();
        }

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

        /// <summary>How many automatically recorded snapshots the History space keeps.</summary>
        public int CaptureHistoryCount
        {
            get => recordingSettings.CaptureHistoryCount;
            set => SetRecording(s => s.CaptureHistoryCount, (s, v) => s.CaptureHistoryCount = v, value, nameof(CaptureHistoryCount));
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
                }
            }
        }

        /// <summary><see cref="AutoRecordedSnapshotRepeatedSaveInterval"/> in hours, as the view edits it.</summary>
        public double AutoRecordedSnapshotRepeatedSaveIntervalHours
        {
            get => AutoRecordedSnapshotRepeatedSaveInterval.TotalHours;
            set => AutoRecordedSnapshotRepeatedSaveInterval = TimeSpan.FromHours(value);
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

        #region Actions

        /// <summary>
        /// Stores the edited settings: history recording and UI (with the hotkeys, which the
        /// InteractionManager then registers again). Each save raises SettingsChanged.
        /// </summary>
        public void Save()
        {
            configurationManager.SaveSettings(recordingSettings);

            // Saving the UI settings makes the InteractionManager register the hotkeys again.
            hotkeysDisabled = false;
            configurationManager.SaveSettings(uiSettings);
            EventLogger.Log("UI.SettingsSaved", new { recordingSettings.RecordHistory, uiSettings.ShowStripe, uiSettings.ShowIconInTaskBar });
        }

        /// <summary>Saves and closes the window (the hotkeys work again).</summary>
        public IResult Ok()
        {
            Save();
            return new CloseResult();
        }

        /// <summary>Closes the window without saving; the hotkeys work again once it is closed.</summary>
        public IResult Cancel()
        {
            return new CloseResult();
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

        /// <summary>Takes copies of the stored settings to edit.</summary>
        private void Load()
        {
            recordingSettings = (HistoryRecordingSettings)configurationManager.GetOrCreateSettings<HistoryRecordingSettings>().Clone();
            uiSettings = (UiSettings)configurationManager.GetOrCreateSettings<UiSettings>().Clone();
        }

        private static bool SameKeys(HotKey a, HotKey b)
        {
            return a.Key == b.Key && a.Modifiers == b.Modifiers;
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
            return true;
        }

        private void SetUi<T>(Func<UiSettings, T> get, Action<UiSettings, T> set, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(get(uiSettings), value)) return;
            set(uiSettings, value);
            NotifyOfPropertyChange(propertyName);
        }

        private void SetHotKey(Func<UiSettings, HotKey> get, Action<UiSettings, HotKey> set, HotKey value, string propertyName)
        {
            var current = get(uiSettings);
            if (current == value || (current != null && value != null && SameKeys(current, value))) return;
            // A copy, so that the HotKey object shared with the stored settings is never changed here.
            set(uiSettings, value == null ? null : new HotKey(value.Key, value.Modifiers));
            NotifyOfPropertyChange(propertyName);
        }
    }
}
