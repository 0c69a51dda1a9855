/*
 * Runs an external updater.exe from the folder one level above this assembly. At start it asks
 * only for critical updates, and every three hours on a dispatcher timer it asks for all updates.
 * If the file is missing, it only logs a warning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Flashback.Common;
using NLog;

namespace Flashback.UI
{
    public class UpdateChecker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private System.Windows.Threading.DispatcherTimer updateCheckTimer;

        public void ScheduleUpdateCheck()
        {
            updateCheckTimer = new System.Windows.Threading.DispatcherTimer();
            // The first timed check comes three hours after scheduling, not right away.
            updateCheckTimer.Interval = TimeSpan.FromHours(3);
            updateCheckTimer.Tick += OnUpdateCheckTimer;
            updateCheckTimer.IsEnabled = true;
        }

        private void OnUpdateCheckTimer(object sender, EventArgs e)
        {
            CheckAndInstallUpdates(false);
        }


        public void CheckAndInstallUpdatesOnStart()
        {
            CheckAndInstallUpdates(true);
        }

        private void CheckAndInstallUpdates(bool criticalOnly)
        {
            var updaterPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ".."), "updater.exe");
            Log.Debug("Checking for update.");
            if (File.Exists(updaterPath))
            {
                if (criticalOnly)
                {
                    // The process handle is disposed at once, so the updater runs on unwatched.
                    Process.Start(updaterPath, "/silentcritical -nofreqcheck ")?.Dispose();
                }
                else
                {
                    Process.Start(updaterPath, "/silentall -nofreqcheck ")?.Dispose();
                }
            }
            else
            {
                Log.Warn("Updater not found");
            }
        }
    }
}
