/*
 * Tells a single click from a double click by mouse-down timing. The first press starts a timer
 * set to the system double-click time, and a second press before the tick reports DoubleClick.
 * Otherwise the tick reports SingleClick, so single clicks arrive one interval late.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using Flashback.Common;

namespace Flashback.UI.Utils
{
	public class DoubleClickDetector
	{
		private readonly DispatcherTimer timer = new DispatcherTimer();
		private volatile bool timerEnabled;
		public DoubleClickDetector()
		{
			timer.Interval = TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime);
			timer.Tick += OnTimerTick;
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			if (timerEnabled)
			{
				timerEnabled = false;
				timer.Stop();
				this.RaiseEvent(SingleClick);
			}
		}

		public void NotifyOnMouseDown()
		{
			if (!timerEnabled)
			{
				timer.Start();
				timerEnabled = true;
			}
			else
			{
				timerEnabled = false;
				timer.Stop();
				this.RaiseEvent(DoubleClick);
			}
		}

		public event EventHandler SingleClick;
		public event EventHandler DoubleClick;
	}
}
