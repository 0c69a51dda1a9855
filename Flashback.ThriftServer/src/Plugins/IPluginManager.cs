using Flashback.ThriftServer;

namespace Flashback.Contexts.Plugins {
	// The command queue between the application and the browser plug-ins, which poll it through ThriftServiceHandler.
	// browser: the plug-in's browser name as it polls ("chrome", "firefox"; case ignored); null means any plug-in.
	public interface IPluginManager {
		// Application side. The command gets an Id; CompletionHandle is set when the plug-in reports back.
		ICommand SendCommand(PluginCommand command, string browser = null);

		// The item info the plug-in reported for a RequestExtendedItemInfo command; null until then, or if it had none.
		ExtendedItemInfo GetItemInfo(ICommand command);

		// Withdraws a command that is no longer waited for (e.g. after a timeout), delivered or not.
		void CancelCommand(ICommand command);

		// A plug-in of that browser (of any, for null) polled within the last few seconds.
		bool IsPluginConnected(string browser = null);

		// Plug-in side: the next queued command for that browser, or a Noop command.
		PluginCommand GetNextCommand(string browser);

		// Plug-in side: the command is done, with the item info it was asked for if any.
		void CompleteCommand(string commandId, ExtendedItemInfo itemInfo);
	}
}
