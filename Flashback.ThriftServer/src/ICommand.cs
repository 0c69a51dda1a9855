using System.Threading;

namespace Flashback.ThriftServer {
	public interface ICommand {
		string Id { get; }
		PluginCommand PluginCommand { get; }
		WaitHandle CompletionHandle { get; }
	}
}
