using System.Collections.Generic;
using System.Windows.Forms;
using Flashback.Common;
using Flashback.UI.Configuration;
using Flashback.UI.Services;
using ManagedWinapi.Windows;
using Xunit;

namespace Flashback.Tests.UI
{
    [Collection("Desktop")]
    public class InteractionManagerTests
    {
        [Fact]
        public void HotkeysOfTheSettingsRaiseTheRequestsUntilDisabledAndAgainAfterSaving()
        {
            using (var folder = new TempFolder())
            {
                var configuration = new ConfigurationManager(folder.Path);
                var manager = new InteractionManager(configuration);
                var requests = new List<string>();
                manager.CaptureSnapshotSilentlyRequested += (s, e) => requests.Add("silent " + e.Source);
                manager.CaptureWithNoteRequested += (s, e) => requests.Add("note " + e.Source);
                manager.InsertReferenceRequested += (s, e) => requests.Add("insert");
                // Registers the hotkeys from the settings; the defaults are Ctrl+Alt+S, N and R,
                // as pressed below.
                manager.Initialize(null);

                StandInDesktop.PressHotkey(Keys.S, ctrl: true, alt: true);
                StandInDesktop.PressHotkey(Keys.N, ctrl: true, alt: true);
                StandInDesktop.PressHotkey(Keys.R, ctrl: true, alt: true);
                // A direct call reports the source it is given instead of "Hotkey".
                manager.CaptureSnapshotSilently("ContextMenu");
                Assert.Equal(new[] { "silent Hotkey", "note Hotkey", "insert", "silent ContextMenu" }, requests);

                manager.DisableHotkeys();
                // PressHotkey returns false when no registered hotkey took the press.
                Assert.False(StandInDesktop.PressHotkey(Keys.S, ctrl: true, alt: true));

                var settings = configuration.GetOrCreateSettings<UiSettings>();
                settings.CaptureSilentHotKey = new HotKey(Keys.F9, System.Windows.Input.ModifierKeys.None);
                // Saving the settings registers the hotkeys again even after DisableHotkeys; the
                // old combination is no longer bound.
                configuration.SaveSettings(settings);
                Assert.False(StandInDesktop.PressHotkey(Keys.S, ctrl: true, alt: true));
                Assert.True(StandInDesktop.PressHotkey(Keys.F9));
                Assert.Equal("silent Hotkey", requests[requests.Count - 1]);
                // Unregisters at the end, so the hotkeys do not outlive this test on the shared
                // desktop.
                manager.DisableHotkeys();
            }
        }
    }
}
