using Flashback.Common;
using Flashback.UI.Tutor;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Windows
{
	/// <summary>
	/// Opens the welcome tour on the first run. App.OnStartup calls it once the services have
	/// started, so the tour's last tab does not wait for them (IsAppFullyStarted).
	/// </summary>
	public static class WelcomeTour
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>Shows the tour unless it was shown before, and keeps that it was (also when it is closed early).</summary>
		public static void ShowIfFirstRun(IConfigurationManager configurationManager)
		{
			var tips = configurationManager.GetOrCreateSettings<TipsConfiguration>();
			if (tips.ShowedWelcomeTour)
			{
				return;
			}

			tips.ShowedWelcomeTour = true;
			configurationManager.SaveSettings(tips);
			Log.Debug("Showing the welcome tour");
			var viewModel = new WelcomeTourWindowViewModel(configurationManager) { IsAppFullyStarted = true };
			// The window expects its DataContext before it loads (its Loaded handler moves to tab 1).
			new WelcomeTourWindow { DataContext = viewModel }.Show();
		}
	}
}
