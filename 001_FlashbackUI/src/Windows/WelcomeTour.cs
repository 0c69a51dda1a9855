using System;
using Flashback.Common;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Windows
{
    /// <summary>
    /// Opens the welcome tour (WelcomeTourWindow with a WelcomeTourWindowViewModel) on the first run.
    /// App.OnStartup calls <see cref="ShowIfFirstRun"/>; the tour's last tab shows a progress spinner
    /// until the view model's IsAppFullyStarted is set, which <see cref="ShowIfFirstRun"/> does
    /// at once by default (called after the services started) or the caller does later with the
    /// returned view model (called before).
    /// </summary>
    public static class WelcomeTour
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>True until the tour was shown once (<see cref="WelcomeTourSettings.WasShown"/>).</summary>
        public static bool IsFirstRun(IConfigurationManager configurationManager)
        {
            return !configurationManager.GetOrCreateSettings<WelcomeTourSettings>().WasShown;
        }

        /// <summary>Keeps that the tour was shown, so it does not open again.</summary>
        public static void MarkShown(IConfigurationManager configurationManager)
        {
            var settings = configurationManager.GetOrCreateSettings<WelcomeTourSettings>();
            if (settings.WasShown)
            {
                return;
            }

            settings.WasShown = true;
            configurationManager.SaveSettings(settings);
        }

        /// <summary>
        /// Shows the tour when it was never shown, and keeps that it was (also when the tour is
        /// closed early, so it never opens twice). Returns the tour's view model, or null when it was
        /// not shown.
        /// </summary>
        /// <param name="configurationManager">The program's settings.</param>
        /// <param name="isAppFullyStarted">
        /// Whether the services have started: true when called after they did (the last tab then
        /// shows no spinner); false when called before, and the caller sets the returned view
        /// model's IsAppFullyStarted once they did.
        /// </param>
        public static WelcomeTourWindowViewModel ShowIfFirstRun(IConfigurationManager configurationManager, bool isAppFullyStarted = true)
        {
            if (configurationManager == null) throw new ArgumentNullException(nameof(configurationManager));

            if (!IsFirstRun(configurationManager))
            {
                return null;
            }

            MarkShown(configurationManager);
            return Show(configurationManager, isAppFullyStarted);
        }

        /// <summary>Shows the tour (whether or not it was shown before).</summary>
        public static WelcomeTourWindowViewModel Show(IConfigurationManager configurationManager, bool isAppFullyStarted = true)
        {
            Log.Debug("Showing the welcome tour");
            var viewModel = new WelcomeTourWindowViewModel(configurationManager);
            viewModel.IsAppFullyStarted = isAppFullyStarted;
            // The window expects its DataContext before it loads (its Loaded handler moves to tab 1).
            var window = new WelcomeTourWindow { DataContext = viewModel };
            window.Show();
            return viewModel;
        }
    }
}
