using System.Windows.Forms;
using System.Windows.Input;
using Flashback.Application;
using Flashback.Common;
using Flashback.UI.Configuration;
using Flashback.UI.Services;
using Flashback.UI.Settings;
using ManagedWinapi.Windows;
using Xunit;

namespace Flashback.Tests.UI
{
    [Collection("Desktop")]
    public class SettingsViewModelTests
    {
        [Fact]
        public void SavedEditsAreReadBackAndTheHotkeysFollow()
        {
            using (var folder = new TempFolder())
            {
                var configuration = new ConfigurationManager(folder.Path);
                var interaction = new InteractionManager(configuration);
                var requests = 0;
                interaction.CaptureSnapshotSilentlyRequested += (s, e) => requests++;
                interaction.Initialize(null);
                // Disabled at once, so the F9 press below can only work if Ok registers the
                // hotkeys again.
                interaction.DisableHotkeys();
                var settings = new SettingsViewModel(null, null, null, configuration, interaction);

                settings.RecordWebPages = false;
                settings.CaptureSilentHotKey = new HotKey(Keys.F9, ModifierKeys.None);
                // Ok saves the edits and applies the new hotkey.
                settings.Ok();

                // A new manager on the same folder reads the settings back from disk.
                var reopened = new ConfigurationManager(folder.Path);
                Assert.False(reopened.GetOrCreateSettings<HistoryRecordingSettings>().RecordWebPages);
                Assert.Equal(Keys.F9, reopened.GetOrCreateSettings<UiSettings>().CaptureSilentHotKey.Key);
                Assert.True(StandInDesktop.PressHotkey(Keys.F9));
                // Exactly one request: the F9 press, and nothing from the earlier registration.
                Assert.Equal(1, requests);
                interaction.DisableHotkeys();
            }
        }
    }
}
