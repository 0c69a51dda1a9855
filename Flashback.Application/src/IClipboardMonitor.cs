/*
 * Clipboard monitor service: pause, pause for a span, resume; raises DoubleCapture.
 */
using System;
using Flashback.Common;

namespace Flashback.Application
{
	public interface IClipboardMonitor : IService
	{
		void Pause();
		void PauseFor(TimeSpan timeSpan);
		void Resume();
		event EventHandler DoubleCapture;
	}
}
