/*
 * View model for a seven-tab welcome tour whose tab index drives button visibility, button
 * caption, topmost state and a progress spinner. Next branches after tab 3 to the Chrome tab, the
 * Firefox tab or the last tab, by the browser detected in the constructor, and closes on the last
 * tab. Back skips browser tabs that do not apply. Leaving a browser tab can restart the browsers
 * in the background, after which the window stops being topmost.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.Application;
using Flashback.Common;
using Flashback.Contexts.Applications.WebBrowsers;
using Flashback.UI.Configuration;
using NLog;

namespace Flashback.UI.Windows
{
	public class WelcomeTourWindowViewModel : PropertyChangedBase
	{
		private readonly IConfigurationManager configurationManager;
		private bool isAppFullyStarted;
		private bool isTopMost;
		private bool restartBrowser;
		private int selectedTabIndex;
		private bool showProgressSpinner;
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Tabs 0 to 2 come first: tab 0 shows no buttons, tab 1 only Next, and tabs from 2 on show
		/// both Back and Next.
		/// </summary>
		private const int PreBrowserTabIndex = 3;
		private const int ChromeTabIndex = 4;
		private const int FirefoxTabIndex = 5;
		private const int LastTabIndex = 6;

		public WelcomeTourWindowViewModel(IConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
			RestartBrowser = true;
			IsTopMost = true;
			try
			{
				var defaultBrowser = BrowserUtils.GetDefaultBrowser();
				EventLogger.Log("OS.DefaultBrowser", new { Browser = defaultBrowser.ToString() });
				// When the default is neither browser, a running chrome process wins over firefox.
				// If neither runs, both flags stay false and the tour skips the browser tabs.
				if (defaultBrowser != BrowserApplication.Chrome && defaultBrowser != BrowserApplication.Firefox)
				{
					if (Process.GetProcessesByName("chrome").Any()) defaultBrowser = BrowserApplication.Chrome;
					else if (Process.GetProcessesByName("firefox").Any()) defaultBrowser = BrowserApplication.Firefox;
				}

				IsChromeDefaultBrowser = (defaultBrowser == BrowserApplication.Chrome);
				IsFirefoxDefaultBrowser = (defaultBrowser == BrowserApplication.Firefox);
			}
			catch (Exception e)
			{
				Log.Error(e);
			}
		}

		public string NextButtonText
		{
			get { return IsLastTab ? "Finish" : "Next >"; }
		}

		public int SelectedTabIndex
		{
			get { return selectedTabIndex; }
			set
			{
				if (value == selectedTabIndex) return;
				selectedTabIndex = value;
				// Each derived property reads the index, so all of them are notified here before
				// the change is logged.
				NotifyOfPropertyChange(() => SelectedTabIndex);
				NotifyOfPropertyChange(() => BackVisible);
				NotifyOfPropertyChange(() => NextVisible);
				NotifyOfPropertyChange(() => IsLastTab);
				NotifyOfPropertyChange(() => NextButtonText);
				NotifyOfPropertyChange(() => ControlButtonsVisible);
				NotifyOfPropertyChange(() => IsTopMost);
				NotifyOfPropertyChange(() => ShowProgressSpinner);
				EventLogger.Log("UI.WelcomeTour", new { TabIndex = selectedTabIndex });
			}
		}

		public bool IsAppFullyStarted
		{
			get { return isAppFullyStarted; }
			set
			{
				if (value == isAppFullyStarted) return;
				isAppFullyStarted = value;
				EventLogger.Log("UI.WelcomeTourAppStartComplete", null);
				// Refresh notifies every property, which updates ShowProgressSpinner among the
				// rest.
				Refresh();
			}
		}

		public bool ShowProgressSpinner
		{
			get { return IsLastTab && !IsAppFullyStarted; }
		}

		public bool ControlButtonsVisible
		{
			get { return BackVisible || NextVisible; }
		}

		public bool BackVisible
		{
			get { return SelectedTabIndex >= 2; }
		}

		public bool NextVisible
		{
			get { return SelectedTabIndex >= 1; }
		}

		public bool IsLastTab
		{
			get { return selectedTabIndex == LastTabIndex; }
		}

		public bool IsTopMost
		{
			get { return isTopMost; }
			set
			{
				if (isTopMost == value) return;
				isTopMost = value;
				NotifyOfPropertyChange(() => IsTopMost);
			}
		}

		public string CaptureHotKey
		{
			// Settings are read on each get; with no configured hotkey the result is null.
			get { return configurationManager.GetOrCreateSettings<UiSettings>().CaptureSilentHotKey?.GetDisplayStringForCulture(CultureInfo.InvariantCulture); }
		}

		public string CaptureWithNoteHotKey
		{
			get { return configurationManager.GetOrCreateSettings<UiSettings>().CaptureWithNoteHotKey?.GetDisplayStringForCulture(CultureInfo.InvariantCulture); }
		}

		public bool EnableHistoryRecording
		{
			get { return configurationManager.GetOrCreateSettings<HistoryRecordingSettings>().RecordHistory; }
			set
			{
				var settings = configurationManager.GetOrCreateSettings<HistoryRecordingSettings>();
				// Saves only on an actual change.
				if (settings.RecordHistory != value)
				{
					settings.RecordHistory = value;
					configurationManager.SaveSettings(settings);
				}
			}
		}

		public bool RestartBrowser
		{
			get { return restartBrowser; }
			set
			{
				if (value == restartBrowser) return;
				restartBrowser = value;
				NotifyOfPropertyChange(() => RestartBrowser);
			}
		}

		public bool IsChromeDefaultBrowser { get; set; }
		public bool IsFirefoxDefaultBrowser { get; set; }

		public IResult Next()
		{
			if (IsLastTab) return Close();
			if (NextVisible)
			{
				if (SelectedTabIndex == PreBrowserTabIndex)
				{
					if (IsChromeDefaultBrowser)
						SelectedTabIndex = ChromeTabIndex;
					else if (IsFirefoxDefaultBrowser)
						SelectedTabIndex = FirefoxTabIndex;
					else
						SelectedTabIndex = LastTabIndex;
				}
				else if (SelectedTabIndex == ChromeTabIndex || SelectedTabIndex == FirefoxTabIndex)
				{
					// The restart runs on a worker thread. The continuation returns to the UI
					// context to clear IsTopMost whether or not the restart succeeded.
					if (RestartBrowser)
					{
						Task.Run(() => RestartBrowsers())
							.ContinueWith(t => IsTopMost = false, TaskScheduler.FromCurrentSynchronizationContext());
					}
					SelectedTabIndex = LastTabIndex;
				}
				else
				{
					SelectedTabIndex++;
				}
				Refresh();
			}
			// Null is returned whenever the tour only moves between tabs.
			return null;
		}

		public void Back()
		{
			if (BackVisible)
			{
				SelectedTabIndex--;
				// With only Chrome detected, Back from tab 6 goes to 5, skips Firefox to 4 and
				// keeps the Chrome tab. With neither browser detected it goes 6, 5, 4, 3.
				if (SelectedTabIndex == FirefoxTabIndex && !IsFirefoxDefaultBrowser) SelectedTabIndex--;
				if (SelectedTabIndex == ChromeTabIndex && !IsChromeDefaultBrowser) SelectedTabIndex--;
			}
		}

		public void ShowHistoryRecordingHelp()
		{
			Process.Start("https://www.product.example/r/HistoryRecording");
		}

		public IResult Close()
		{
			return new Helpers.CloseResult();
		}

		private void RestartBrowsers()
		{
			try
			{
				EventLogger.Log("App.RestartingBrowsers", null);
				// Cleared first so that returning to a browser tab and pressing Next again does
				// not restart the browsers a second time.
				RestartBrowser = false;
				BrowserRestarter.RestartChrome();
				// Both browsers are restarted whichever tab was shown. If Chrome's restart throws,
				// Firefox's is skipped and the error is only logged.
				BrowserRestarter.RestartFirefox();
			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to restart browser");
			}
		}
	}
}
