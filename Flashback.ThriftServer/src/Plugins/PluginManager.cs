using System;
using System.Collections.Generic;
using System.Threading;
using Flashback.ThriftServer;
using NLog;

namespace Flashback.Contexts.Plugins {
	/// <summary>
	/// Hands queued commands to polling browser plugins and signals a command's CompletionHandle
	/// when its plugin reports it done. All lists and maps are guarded by sync.
	/// </summary>
	public class PluginManager : IPluginManager {
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly object sync = new object();
		private readonly List<Command> queued = new List<Command>();
		private readonly Dictionary<string, Command> delivered = new Dictionary<string, Command>();
		private readonly Dictionary<string, DateTime> lastPolls = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		private readonly TimeSpan connectionTimeout = TimeSpan.FromSeconds(5);

		public ICommand SendCommand(PluginCommand pluginCommand, string browser = null) {
			// The id keys the delivered map: a caller-chosen id that repeats one still delivered
			// replaces that entry.
			if (pluginCommand.Id == null) {
				pluginCommand.Id = Guid.NewGuid().ToString("N");
			}
			var command = new Command(pluginCommand, browser);
			lock (sync) {
				queued.Add(command);
			}
			return command;
		}

		public ExtendedItemInfo GetItemInfo(ICommand command) {
			return ((Command)command).ItemInfo;
		}

		public void CancelCommand(ICommand command) {
			lock (sync) {
				// Works whether the command is still queued or already delivered; a later
				// completion for it is logged as unknown and its handle is never set.
				queued.Remove((Command)command);
				delivered.Remove(command.Id);
			}
		}

		public bool IsPluginConnected(string browser = null) {
			// A plugin counts as connected only if it polled within the last five seconds.
			DateTime since = DateTime.UtcNow - connectionTimeout;
			lock (sync) {
				foreach (KeyValuePair<string, DateTime> poll in lastPolls) {
					if ((browser == null || string.Equals(poll.Key, browser, StringComparison.OrdinalIgnoreCase)) && poll.Value >= since) {
						return true;
					}
				}
			}
			return false;
		}

		public PluginCommand GetNextCommand(string browser) {
			lock (sync) {
				// Every poll refreshes the connection time, even one answered with Noop. A null
				// browser is recorded as the empty name.
				lastPolls[browser ?? ""] = DateTime.UtcNow;
				// Oldest first. A command with no browser goes to whichever plugin polls first.
				Command command = queued.Find(c => c.Browser == null || string.Equals(c.Browser, browser, StringComparison.OrdinalIgnoreCase));
				if (command == null) {
					return new PluginCommand { Type = PluginCommandType.Noop };
				}
				queued.Remove(command);
				delivered[command.Id] = command;
				return command.PluginCommand;
			}
		}

		public void CompleteCommand(string commandId, ExtendedItemInfo itemInfo) {
			Command command;
			lock (sync) {
				if (commandId == null || !delivered.TryGetValue(commandId, out command)) {
					Log.Warn("Completion of an unknown command: {0}", commandId);
					return;
				}
				delivered.Remove(commandId);
			}
			// Set before signalling, so a waiter woken by the handle already sees the item info.
			command.ItemInfo = itemInfo;
			command.Complete();
		}

		private class Command : ICommand {
			private readonly ManualResetEvent completion = new ManualResetEvent(false);

			public Command(PluginCommand pluginCommand, string browser) {
				PluginCommand = pluginCommand;
				Browser = browser;
			}

			public string Id => PluginCommand.Id;
			public PluginCommand PluginCommand { get; }
			public WaitHandle CompletionHandle => completion;
			public string Browser { get; }
			public ExtendedItemInfo ItemInfo { get; set; }

			public void Complete() {
				completion.Set();
			}
		}
	}
}
