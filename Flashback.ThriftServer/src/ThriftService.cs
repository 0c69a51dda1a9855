using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Threading;
using Flashback.Common;
using Flashback.Contexts.Plugins;
using NHttp;
using NLog;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;
using LogManager = NLog.LogManager;

namespace Flashback.ThriftServer {
	public class ThriftService : IThriftService, IService {
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly IPluginManager pluginManager;
		private readonly AppService.AsyncProcessor processor;
		/// <summary>
		/// Requests and answers use Thrift's JSON encoding, so clients must speak the same.
		/// </summary>
		private readonly TJsonProtocol.Factory protocolFactory = new TJsonProtocol.Factory();
		private HttpServer httpServer;

		/// <summary>
		/// DispatcherTimer is bound to the dispatcher of the thread that builds this service, so
		/// Tick fires only while that thread runs a dispatcher.
		/// </summary>
		private readonly DispatcherTimer watchDogTimer = new DispatcherTimer();

		public ThriftService(IPluginManager pluginManager, IRpcCommandHandler rpcCommandHandler) {
			this.pluginManager = pluginManager;
			processor = new AppService.AsyncProcessor(new ThriftServiceHandler(pluginManager, rpcCommandHandler));
		}

		public void Start() {
			// Listens only on loopback, at a fixed port that clients must use too.
			httpServer = new HttpServer {
				EndPoint = new IPEndPoint(IPAddress.Loopback, 29235)
			};
			httpServer.RequestReceived += (s, a) => { ProcessRequest(a); };
			httpServer.UnhandledException += HttpServerOnUnhandledException;
			httpServer.Start();
			watchDogTimer.Interval = TimeSpan.FromMinutes(1);
			watchDogTimer.Tick += WatchDogTimerOnTick;
			watchDogTimer.Start();
		}

		public void Stop() {
			watchDogTimer.Stop();
			httpServer.Stop();
			httpServer.Dispose();
		}

		private void ProcessRequest(HttpRequestEventArgs args) {
			NameValueCollection headers = args.Response.Headers;
			// A browser names the page that sends a request in its Origin: only the plug-ins' own
			// (extension) pages are answered, so a web page can neither run commands nor read answers.
			string origin = args.Context.Request.Headers["Origin"];
			// Requests without an Origin header, as from non-browser clients, pass this check.
			if (origin != null && !origin.StartsWith("chrome-extension://") && !origin.StartsWith("moz-extension://")) {
				args.Response.StatusCode = 403;
				return;
			}
			if (origin != null) {
				headers["Access-Control-Allow-Origin"] = origin;
			}
			if (args.Context.Request.HttpMethod == "POST") {
				// Blocks until the whole body is processed, so the answer is written before the
				// handler returns.
				ProcessPostRequestAsync(args.Context.Request.InputStream, args.Context.Response.OutputStream).GetAwaiter().GetResult();
			}
			else if (args.Context.Request.HttpMethod == "OPTIONS") {
				headers["Access-Control-Allow-Methods"] = "POST";
				headers["Access-Control-Allow-Headers"] = "Content-Type";
				// Browsers may reuse this preflight answer for 1800 s, 30 minutes.
				headers["Access-Control-Max-Age"] = "1800";
				args.Response.ExpiresAbsolute = DateTime.UtcNow.AddDays(2);
			}
			// Each request gets its own connection.
			headers["Connection"] = "close";
		}

		private void HttpServerOnUnhandledException(object sender, HttpExceptionEventArgs httpExceptionEventArgs) {
			Log.Error(httpExceptionEventArgs.Exception, "Http server exception");
		}

		private void WatchDogTimerOnTick(object sender, EventArgs eventArgs) {
			// A failed restart is tried again at the next tick, a minute later.
			if (httpServer.State != HttpServerState.Started) {
				Log.Error("Http server in the wrong state: {0} . Trying to restart.", httpServer.State);
				try {
					httpServer.Start();
				}
				catch (Exception ex) {
					Log.Error(ex, "Failed to restart http server");
				}
			}
		}

		private async Task ProcessPostRequestAsync(Stream input, Stream output) {
			// One transport reads the request body and writes the answer to the response stream.
			var transport = new TStreamTransport(input, output, new TConfiguration());

			try {
				TProtocol inputProtocol = protocolFactory.GetProtocol(transport);
				TProtocol outputProtocol = protocolFactory.GetProtocol(transport);


				// Handles calls until the processor returns false. A TTransportException, for
				// example at the end of input, also ends the loop without logging.
				while (await processor.ProcessAsync(inputProtocol, outputProtocol)) {
				}
			}
			catch (TTransportException) {
			}
			catch (Exception exc) {
				Log.Warn(exc, "Thrift processing exception");
				throw;
			}


			transport.Close();
		}
	}
}
