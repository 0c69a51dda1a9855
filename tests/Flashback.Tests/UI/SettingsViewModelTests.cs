using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Input;
using Flashback.Application;
using Flashback.Common;
using Flashback.Tests.Application;
using Flashback.UI.Configuration;
using Flashback.UI.Services;
using Flashback.UI.Settings;
using Xunit;

namespace Flashback.Tests.UI
{
    public class SettingsViewModelTests
    {
        [Fact]
        public void SavesValidEditsAndTellsWhatChanged()
        {
            using (var fixture = new SpaceFixture())
            {
                var configuration = fixture.Configuration;
                var changed = new List<ISettingsBase>();
                configuration.SettingsChanged += (s, e) => changed.Add(e.NewValue);
                var settings = new SettingsViewModel(fixture.Manager, null, null, configuration, new InteractionManager(configuration));

                settings.RecordWebPages = false;
                settings.CaptureSilentHotKey = new HotKey(Keys.N, ModifierKeys.Control | ModifierKeys.Alt);
                Assert.False(settings.Save());
                Assert.Empty(changed);
                Assert.True(configuration.GetOrCreateSettings<HistoryRecordingSettings>().RecordWebPages);

                settings.CaptureSilentHotKey = new HotKey(Keys.F9, ModifierKeys.None);
                Assert.True(settings.Save());
                Assert.Contains(changed, c => c is UiSettings);
                Assert.Contains(changed, c => c is HistoryRecordingSettings);

                var reopened = new ConfigurationManager(fixture.Root);
                Assert.False(reopened.GetOrCreateSettings<HistoryRecordingSettings>().RecordWebPages);
                Assert.Equal(Keys.F9, reopened.GetOrCreateSettings<UiSettings>().CaptureSilentHotKey.Key);
            }
        }
    }
}
