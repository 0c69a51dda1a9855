using System;
using System.IO;
using Flashback.Common;
using Xunit;

namespace Flashback.Tests.Common
{
    public class ConfigurationManagerTests
    {
        /// <summary>
        /// MemberwiseClone is enough here because the only member is a string.
        /// </summary>
        public class TestSettings : ISettingsBase
        {
            public string Name { get; set; } = "default";

            public ISettingsBase Clone()
            {
                return (ISettingsBase)this.MemberwiseClone();
            }
        }

        [Fact]
        public void SavedSettingsAreReadBackAndChangesAreSeen()
        {
            using (var folder = new TempFolder())
            {
                var manager = new ConfigurationManager(folder.Path);
                // Taken before any save, the auto-refreshed settings still show the value saved
                // afterwards.
                var live = manager.GetAutoRefreshedSettings<TestSettings>();
                ValueChangedEventArgs<ISettingsBase> change = null;
                manager.SettingsChanged += (s, e) => change = e;

                var settings = manager.GetOrCreateSettings<TestSettings>();
                Assert.Equal("default", settings.Name);
                // ClientId is read before reopening. Comparing it later shows it is made once and
                // kept on disk.
                var clientId = manager.GetOrCreateSettings<AppSettings>().ClientId;

                settings.Name = "changed";
                manager.SaveSettings(settings);

                // The event carries the previous copy, still "default", as the old value, and the
                // very instance passed to SaveSettings as the new one.
                Assert.Equal("default", ((TestSettings)change.OldValue).Name);
                Assert.Same(settings, change.NewValue);
                Assert.Equal("changed", live.Value.Name);
                Assert.True(File.Exists(Path.Combine(manager.DataFolder, "app.settings")));

                var reopened = new ConfigurationManager(folder.Path);
                Assert.Equal("changed", reopened.GetOrCreateSettings<TestSettings>().Name);
                Assert.Equal(clientId, reopened.GetOrCreateSettings<AppSettings>().ClientId);
                Assert.NotEqual(Guid.Empty, clientId);

                var otherLive = reopened.GetAutoRefreshedSettings<TestSettings>();
                // Saving a new instance, not one got from GetOrCreateSettings, also updates the
                // auto-refreshed settings.
                reopened.SaveSettings(new TestSettings { Name = "replaced" });
                Assert.Equal("replaced", otherLive.Value.Name);
            }
        }
    }
}
