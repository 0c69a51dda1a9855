using System;
using System.Windows;
using System.Windows.Input;
using Flashback.UI.Framework;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Windows
{
	/// <summary>
	/// The About window (tray menu "About", UiManager.AboutMenuItemClick, which sets the
	/// DataContext to an AboutWindowViewModel and shows it as a dialog). Its buttons call the view
	/// model; Close's IResult (Helpers.CloseResult) closes this window.
	/// </summary>
	public partial class AboutWindow
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public AboutWindow()
		{
			InitializeComponent();
		}

		public AboutWindowViewModel ViewModel => DataContext as AboutWindowViewModel;

		private void ShowTutorial_OnClick(object sender, RoutedEventArgs e)
		{
			OpenLink(() => ViewModel?.ShowTutorial());
		}

		private void OpenWeb_OnClick(object sender, RoutedEventArgs e)
		{
			OpenLink(() => ViewModel?.OpenWeb());
		}

		private void SendFeedback_OnClick(object sender, RoutedEventArgs e)
		{
			// Opens the feedback dialog over this one; it returns when that dialog closes.
			ViewModel?.SendFeedback();
		}

		private void Close_OnClick(object sender, RoutedEventArgs e)
		{
			CloseThroughViewModel();
		}

		private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				CloseThroughViewModel();
			}
		}

		private void CloseThroughViewModel()
		{
			var viewModel = ViewModel;
			if (viewModel == null)
			{
				Close();
				return;
			}

			ResultRunner.Run(viewModel.Close(), this, viewModel);
		}

		/// <summary>The links start the default browser; a failure (no browser) is logged and shown.</summary>
		private void OpenLink(Action open)
		{
			try
			{
				open();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Cannot open the link");
				MessageBox.Show(this, "The link cannot be opened: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	}
}
