using System;
using System.Diagnostics;
using System.IO;
using Flashback.UI;
using Xunit;

namespace Flashback.Tests.UI
{
    public class UpdateCheckerTests
    {
        [Fact]
        public void RunsTheUpdaterBesideTheProgramFolderOrOnlyWarns()
        {
            // The updater is looked for one folder above the program's assembly.
            var updater = Path.Combine(Path.GetDirectoryName(typeof(UpdateChecker).Assembly.Location), "..", "updater.exe");
            // A marker file unique to this run, which the fake updater writes.
            var ran = Path.Combine(Path.GetTempPath(), "fbtests", "updater-ran-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Deleted first, so the first check finds no updater and only logs a warning.
                File.Delete(updater);
                new UpdateChecker().CheckAndInstallUpdatesOnStart();
                Assert.Contains("Updater not found", Application.ReportingTests.ReadLog());

                // A shell script that writes its arguments to the marker; making it executable
                // with chmod needs a Unix-like host.
                File.WriteAllText(updater, "#!/bin/sh\necho \"$@\" > " + ran + "\n");
                Process.Start("chmod", "+x \"" + updater + "\"").WaitForExit();
                new UpdateChecker().CheckAndInstallUpdatesOnStart();
                // The updater is started without waiting for it, so this polls until the marker
                // appears.
                var arguments = Application.SpaceFixture.WaitFor(() => File.Exists(ran) ? File.ReadAllText(ran) : null, a => a != null, 10);
                // Trim drops the newline that echo adds.
                Assert.Equal("/silentcritical -nofreqcheck", arguments?.Trim());
            }
            finally
            {
                File.Delete(updater);
                File.Delete(ran);
            }
        }
    }
}
