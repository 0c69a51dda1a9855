using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Flashback.Application.ContentFilter;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Xunit;

namespace Flashback.Tests.Application
{
    public class ContentFilterTests
    {
        [Fact]
        public void ADatabaseBuiltInPartIsNotKeptSoTheNextStartBuildsItAgain()
        {
            using (var folder = new TempFolder())
            {
                var configuration = new ConfigurationManager(folder.Path);
                var contentFilterFolder = Path.Combine(configuration.DataFolder, "ContentFilter");
                var domains = Path.Combine(contentFilterFolder, "Categories", "blocked", "domains");
                Directory.CreateDirectory(Path.GetDirectoryName(domains));

                // A blank line fails the build after its first record was saved.
                File.WriteAllLines(domains, new[] { "first.example", "", "second.example" });
                var filter = new DbContentFilter(configuration);
                filter.Start();
                // Start returns before the build ends, so the test reads the private startTask to
                // wait on it. A faulted task makes Wait throw AggregateException. A build still
                // running after 60 seconds makes Wait return false, and Assert.Throws then fails.
                var started = (Task)typeof(DbContentFilter).GetField("startTask", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(filter);
                Assert.Throws<AggregateException>(() => started.Wait(TimeSpan.FromSeconds(60)));

                // The record saved before the failure must not block anything, and no cf.db may be
                // left behind.
                Assert.False(filter.IsAnyOfTheLocatorsForbidden(new Locator("https://www.first.example/", 0)));
                Assert.False(File.Exists(Path.Combine(contentFilterFolder, "cf.db")));
            }
        }
    }
}
