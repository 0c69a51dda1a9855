using Flashback.ThriftServer;

namespace Flashback.Contexts.Plugins {
	/// <summary>
	/// Shortcuts that build the PluginCommand. A null browser lets any polling plugin take it; the
	/// returned command's handle signals completion.
	/// </summary>
	public static class PluginManagerExtensions {
		public static ICommand RequestExtendedItemInfo(this IPluginManager pluginManager, string browser = null) {
			return pluginManager.SendCommand(new PluginCommand { Type = PluginCommandType.RequestExtendedItemInfo }, browser);
		}

		public static ICommand RestoreItem(this IPluginManager pluginManager, string url, string browser = null) {
			return pluginManager.SendCommand(new PluginCommand { Type = PluginCommandType.RestoreItem, Url = url }, browser);
		}

		public static ICommand ScrollWindow(this IPluginManager pluginManager, double x, double y, MeasurementUnit unit,
			string browser = null) {
			var scroll = new ScrollPosition { X = x, Y = y, Unit = unit };
			return pluginManager.SendCommand(new PluginCommand { Type = PluginCommandType.ScrollWindow, Scroll = scroll }, browser);
		}
	}
}
