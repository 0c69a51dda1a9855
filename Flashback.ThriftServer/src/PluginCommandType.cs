namespace Flashback.ThriftServer {
	/// <summary>
	/// Noop is the zero value, so it is the default.
	/// </summary>
	public enum PluginCommandType {
		Noop,
		RequestExtendedItemInfo,
		RestoreItem,
		ScrollWindow
	}
}
