/*
 * Backs the About window: it shows the App assembly's version with a "v" prefix, appends that
 * version to web addresses passed to Process.Start, opens feedback with an empty string and
 * returns a CloseResult to close.
 */
using System;
using System.Diagnostics;
using Caliburn.Micro;
using Flashback.UI.Helpers;

namespace Flashback.UI.Windows
{
	public class AboutWindowViewModel : PropertyChangedBase
	{
		private readonly IUiManager uiManager;

		public AboutWindowViewModel(IUiManager uiManager)
		{
			this.uiManager = uiManager;
		}

		public string AppVersionTitle
		{
			get
			{
				return "v" + Version;
			}
		}

		private static string Version
		{
			get { return typeof(App).Assembly.GetName().Version.ToString(); }
		}

		public void ShowTutorial()
		{
			Process.Start("http://www.product.example/?action=showVideo&source=about&v=" + Version);
		}

		public void OpenWeb()
		{
			Process.Start("http://www.product.example/?v=" + Version);
		}

		public void SendFeedback()
		{
			uiManager.ShowFeedbackSubmissionWindow("");
		}

		public IResult Close()
		{
			return new CloseResult();
		}
	}
}
