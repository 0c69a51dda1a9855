using System;
using System.Collections.Generic;
using System.Windows.Input;
using Flashback.Common;
using Flashback.UI.Configuration;
using Flashback.UI.Events;
using ManagedWinapi;
using NLog;

namespace Flashback.UI.Services
{
    /// <summary>
    /// Registers the global hotkeys of the UI settings and raises the requests, from a hotkey or
    /// from the menu items and buttons that call it.
    /// </summary>
    public class InteractionManager : IInteractionManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;

        /// <summary>
        /// Holds only hotkeys whose registration succeeded, so DisableHotkeys and the disposal in
        /// RegisterHotkeys never touch a combination that was refused.
        /// </summary>
        private readonly List<Hotkey> hotkeys = new List<Hotkey>();

        public InteractionManager(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public event EventHandler<CaptureRequestedEventArgs> CaptureSnapshotSilentlyRequested;

        public event EventHandler<CaptureRequestedEventArgs> CaptureWithNoteRequested;

        public event EventHandler InsertReferenceRequested;

        public void Initialize(IUiManager uiManager)
        {
            this.RegisterHotkeys();
            // Any saved UiSettings re-registers all three hotkeys, so a changed combination takes
            // effect without a restart; saves of other settings types leave the hotkeys alone.
            this.configurationManager.SettingsChanged += (s, e) =>
                {
                    if (e.NewValue is UiSettings)
                    {
                        this.RegisterHotkeys();
                    }
                };
        }

        public void DisableHotkeys()
        {
            foreach (var hotkey in this.hotkeys)
            {
                hotkey.Enabled = false;
            }
        }

        public void CaptureSnapshotSilently(string source)
        {
            this.RaiseEvent(this.CaptureSnapshotSilentlyRequested, new CaptureRequestedEventArgs(source));
        }

        public void CaptureSnapshotWithNote(string source)
        {
            this.RaiseEvent(this.CaptureWithNoteRequested, new CaptureRequestedEventArgs(source));
        }

        private void RegisterHotkeys()
        {
            // Every old combination is released before any new one is registered, so a combination
            // kept in the new settings is not refused as already taken by this program.
            this.DisableHotkeys();
            foreach (var hotkey in this.hotkeys)
            {
                hotkey.Dispose();
            }

            this.hotkeys.Clear();
            var settings = this.configurationManager.GetOrCreateSettings<UiSettings>();
            // The "Hotkey" source lets handlers tell these requests from those that other callers
            // raise.
            this.Register(settings.CaptureSilentHotKey, () => this.CaptureSnapshotSilently("Hotkey"));
            this.Register(settings.CaptureWithNoteHotKey, () => this.CaptureSnapshotWithNote("Hotkey"));
            this.Register(settings.InsertReferenceHotKey, () => this.RaiseEvent(this.InsertReferenceRequested));
        }

        private void Register(HotKey key, Action pressed)
        {
            // A hotkey left unset in the settings gets no registration.
            if (key == null)
            {
                return;
            }

            var hotkey = new Hotkey
                {
                    KeyCode = key.Key,
                    Ctrl = key.Modifiers.HasFlag(ModifierKeys.Control),
                    Alt = key.Modifiers.HasFlag(ModifierKeys.Alt),
                    Shift = key.Modifiers.HasFlag(ModifierKeys.Shift),
                    WindowsKey = key.Modifiers.HasFlag(ModifierKeys.Windows)
                };
            hotkey.HotkeyPressed += (s, e) => pressed();
            try
            {
                // Registration happens when Enabled is set, so a combination that is refused is
                // never added to the list.
                hotkey.Enabled = true;
                this.hotkeys.Add(hotkey);
            }
            catch (Exception ex)
            {
                // Another program holds the combination: the others still work.
                Log.Warn(ex, "Hotkey {0} cannot be registered", key.GetDisplayStringForCulture(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
