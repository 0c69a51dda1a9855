// Plain stand-in of the browser plug-in: it speaks thrift/AppService.thrift (Thrift JSON over HTTP POST) to Flashback's
// ThriftService, reports the page given on its command line and answers the commands it polls. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Flashback.ThriftServer;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;

namespace Flashback.PluginClient {
	public static class Program {
		private const string Usage = @"PluginClient [options]
  --endpoint URL     default http://127.0.0.1:29235/
  --browser NAME     the browser this plug-in is in, default chrome
  --capture          ask the program to capture the page silently after the first poll
  --polls N          poll N times, then exit; 0 (default) polls until stopped
  --interval MS      time between polls, default 500
 the page in front:
  --url URL  --title TEXT  --selection TEXT  --text TEXT  --html HTML
  --link URL[=TEXT]  (repeatable)  --scroll X,Y  (pixels)";

		public static int Main(string[] args) {
			try {
				return RunAsync(args).GetAwaiter().GetResult();
			}
			catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException) {
				Console.Error.WriteLine(ex.Message);
				Console.Error.WriteLine(Usage);
				return 2;
			}
			catch (Exception ex) when (ex is TException || ex is System.Net.Http.HttpRequestException) {
				Console.Error.WriteLine("The program did not answer: " + ex.Message.Split('\n')[0]);
				return 1;
			}
		}

		private static async Task<int> RunAsync(string[] args) {
			var endpoint = new Uri("http://127.0.0.1:29235/");
			string browser = "chrome";
			bool capture = false;
			int polls = 0, interval = 500;
			var page = new ExtendedItemInfo { Url = "about:blank", Links = new List<PageLink>(), Scroll = Pixels(0, 0) };
			for (int i = 0; i < args.Length; i++) {
				string name = args[i];
				if (name == "--capture") {
					capture = true;
					continue;
				}
				if (i + 1 >= args.Length) {
					throw new ArgumentException("Missing value or unknown option: " + name);
				}
				string value = args[++i];
				switch (name) {
					case "--endpoint": endpoint = new Uri(value); break;
					case "--browser": browser = value; break;
					case "--polls": polls = int.Parse(value); break;
					case "--interval": interval = int.Parse(value); break;
					case "--url": page.Url = value; break;
					case "--title": page.Title = value; break;
					case "--selection": page.SelectionText = value; break;
					case "--text": page.Text = value; break;
					case "--html": page.Html = value; break;
					case "--link":
						int eq = value.IndexOf('=');
						page.Links.Add(eq < 0 ? new PageLink { Url = value } : new PageLink { Url = value.Substring(0, eq), Text = value.Substring(eq + 1) });
						break;
					case "--scroll":
						string[] xy = value.Split(',');
						page.Scroll = Pixels(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture));
						break;
					default: throw new ArgumentException("Unknown option: " + name);
				}
			}

			Console.WriteLine("plug-in of {0} at {1}; page: {2}", browser, endpoint, Describe(page));
			AppService.Client client = CreateClient(endpoint);
			bool answering = true;
			for (int poll = 1; polls == 0 || poll <= polls; poll++) {
				try {
					PluginCommand command = await client.getCommand(browser);
					if (!answering) {
						Console.WriteLine("{0} answers again", endpoint);
						answering = true;
					}
					if (command.Type != PluginCommandType.Noop) {
						page = await AnswerAsync(client, command, page);
					}
					// Asked after the first poll: the program asks only plug-ins that polled lately.
					if (capture && poll == 1) {
						await client.captureSnapshotSilently();
						Console.WriteLine("asked the program to capture silently");
					}
				}
				catch (Exception ex) when (ex is TException || ex is System.Net.Http.HttpRequestException || ex is System.IO.IOException) {
					if (answering) {
						Console.WriteLine("no answer from {0}: {1}", endpoint, ex.Message.Split('\n')[0]);
						answering = false;
					}
					client.Dispose();
					client = CreateClient(endpoint);
				}
				Thread.Sleep(interval);
			}
			client.Dispose();
			return 0;
		}

		private static async Task<ExtendedItemInfo> AnswerAsync(AppService.Client client, PluginCommand command, ExtendedItemInfo page) {
			Console.WriteLine("command {0}: {1}", command.Id, command);
			switch (command.Type) {
				case PluginCommandType.RequestExtendedItemInfo:
					await client.reportExtendedItemInfo(command.Id, page);
					Console.WriteLine("  reported {0}", Describe(page));
					return page;
				case PluginCommandType.RestoreItem:
					page = new ExtendedItemInfo { Url = command.Url, Links = new List<PageLink>(), Scroll = Pixels(0, 0) };
					Console.WriteLine("  opened {0}", command.Url);
					break;
				case PluginCommandType.ScrollWindow:
					page.Scroll = command.Scroll;
					Console.WriteLine("  scrolled to {0}", command.Scroll);
					break;
			}
			await client.commandCompleted(command.Id);
			Console.WriteLine("  completed");
			return page;
		}

		private static AppService.Client CreateClient(Uri endpoint) {
			var transport = new THttpTransport(endpoint, new TConfiguration(), null, "Flashback PluginClient");
			return new AppService.Client(new TJsonProtocol(transport));
		}

		private static ScrollPosition Pixels(double x, double y) {
			return new ScrollPosition { X = x, Y = y, Unit = MeasurementUnit.Pixel };
		}

		private static string Describe(ExtendedItemInfo page) {
			return string.Format("{0} \"{1}\", selection \"{2}\", {3} link(s), scroll {4},{5} {6}", page.Url, page.Title,
				page.SelectionText, page.Links?.Count ?? 0, page.Scroll?.X, page.Scroll?.Y, page.Scroll?.Unit);
		}
	}
}
