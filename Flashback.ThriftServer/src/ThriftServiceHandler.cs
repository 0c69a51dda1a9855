using System.Threading;
using System.Threading.Tasks;
using Flashback.Contexts.Plugins;

namespace Flashback.ThriftServer {
	/// <summary>
	/// Entry points called by the browser plugins. Each call runs to its end before returning a
	/// completed task.
	/// </summary>
	public class ThriftServiceHandler : AppService.IAsync {
		private readonly IPluginManager pluginManager;
		private readonly IRpcCommandHandler rpcCommandHandler;

		public ThriftServiceHandler(IPluginManager pluginManager, IRpcCommandHandler rpcCommandHandler) {
			this.pluginManager = pluginManager;
			this.rpcCommandHandler = rpcCommandHandler;
		}

		public Task captureSnapshotSilently(CancellationToken cancellationToken = default) {
			rpcCommandHandler.CaptureSnapshotSilently();
			return Task.CompletedTask;
		}

		public Task<PluginCommand> getCommand(string browser, CancellationToken cancellationToken = default) {
			return Task.FromResult(pluginManager.GetNextCommand(browser));
		}

		public Task commandCompleted(string commandId, CancellationToken cancellationToken = default) {
			// A plain completion carries no item info, so ItemInfo reads null afterwards.
			pluginManager.CompleteCommand(commandId, null);
			return Task.CompletedTask;
		}

		public Task reportExtendedItemInfo(string commandId, ExtendedItemInfo info, CancellationToken cancellationToken = default) {
			pluginManager.CompleteCommand(commandId, info);
			return Task.CompletedTask;
		}
	}
}
