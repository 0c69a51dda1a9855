/*
 * Code-behind for the welcome tour window that logs when it is shown and closed and starts the
 * storyboard resource on load. Four seconds later it moves the view model, taken from DataContext,
 * to tab 1, where the Next button first appears.
 */
using System.Threading.Tasks;
using System.Windows;
using Flashback.Application;

namespace Flashback.UI.Windows
{
	public partial class WelcomeTourWindow
	{
		public WelcomeTourWindow()
		{
			InitializeComponent();
			Loaded += OnLoaded;
			Closed += OnClosed;
		}

		public WelcomeTourWindowViewModel ViewModel => (WelcomeTourWindowViewModel) DataContext;

		private void OnClosed(object sender, System.EventArgs eventArgs)
		{
			EventLogger.Log("UI.WelcomeTourClosed", null);
		}

		private async void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			EventLogger.Log("UI.WelcomeTourShown", null);
			((System.Windows.Media.Animation.Storyboard) FindResource("storyboard")).Begin(this);
			await Task.Delay(4000);
			ViewModel.SelectedTabIndex = 1;
		}
	}
}
