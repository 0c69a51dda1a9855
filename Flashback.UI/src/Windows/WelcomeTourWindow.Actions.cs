using System;
using System.Windows;
using Flashback.UI.Framework;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Windows
{
	/// <summary>
	/// The tour's buttons. Next and Close return Caliburn results (Close, and Next on the last
	/// tab, return Helpers.CloseResult), which are run against this window.
	/// </summary>
	public partial class WelcomeTourWindow
	{
		private static readonly Logger ActionsLog = LogManager.GetCurrentClassLogger();

		private void Next_OnClick(object sender, RoutedEventArgs e)
		{
			var viewModel = ViewModel;
			if (viewModel != null)
			{
				ResultRunner.Run(viewModel.Next(), this, viewModel);
			}
		}

		private void Back_OnClick(object sender, RoutedEventArgs e)
		{
			ViewModel?.Back();
		}

		private void Close_OnClick(object sender, RoutedEventArgs e)
		{
			var viewModel = ViewModel;
			if (viewModel == null)
			{
				Close();
				return;
			}

			ResultRunner.Run(viewModel.Close(), this, viewModel);
		}

		private void HistoryRecordingHelp_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				ViewModel?.ShowHistoryRecordingHelp();
			}
			catch (Exception ex)
			{
				ActionsLog.Error(ex, "Cannot open the history recording help");
			}
		}
	}
}
