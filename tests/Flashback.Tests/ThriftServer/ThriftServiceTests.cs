using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Flashback.Contexts.Plugins;
using Flashback.Tests.Program;
using Flashback.ThriftServer;
using NHttp;
using NLog;
using NLog.Config;
using NLog.Targets;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;
using Xunit;

namespace Flashback.Tests.ThriftServer
{
    /// <summary>
    /// The plug-in jobs through ThriftService on 127.0.0.1:29235: the capture RPC through the program as composed, the
    /// rest on a thread that runs a Dispatcher as the program's does (its watchdog is a DispatcherTimer). The fixed port
    /// makes these tests one collection.
    /// </summary>
    [Collection("Desktop")]
    public class ThriftServiceTests
    {
        /// <summary>
        /// This is the fixed port the service listens on, so no two tests here may run at once.
        /// </summary>
        private static readonly Uri Endpoint = new Uri("http://127.0.0.1:29235/");

        [Fact]
        public async Task CaptureRpcCapturesThePageInFrontIntoTheCaptureTargetSpace()
        {
            using (var program = new ProgramFixture())
            using (var client = CreateClient())
            {
                // The stand-in plug-in polls and reports the page; then the plug-in asks for the capture.
                program.ShowPage("https://example.org/article", "An article");
                // The RPC returns before the snapshot is stored, hence the wait below.
                await client.captureSnapshotSilently();

                var saved = Application.SpaceFixture.WaitFor(() => program.SnapshotsIn(program.Spaces.CaptureTargetSpace), s => s.Length > 0);
                Assert.Equal("https://example.org/article", saved.Single().PrimaryUriString);
            }
        }

        [Fact]
        public async Task QueuedCommandsReachThePluginOfTheirBrowserUnlessWithdrawn()
        {
            using (var host = new ServiceHost())
            using (var client = CreateClient())
            {
                IPluginManager plugins = host.PluginManager;
                Assert.False(plugins.IsPluginConnected());
                // A poll connects the plug-in of the named browser; the next assertion shows the
                // name matches case-insensitively.
                Assert.Equal(PluginCommandType.Noop, (await client.getCommand("chrome")).Type);
                Assert.True(plugins.IsPluginConnected("Chrome"));
                Assert.False(plugins.IsPluginConnected("firefox"));

                ICommand infoCommand = plugins.RequestExtendedItemInfo("chrome");
                ICommand restoreCommand = plugins.RestoreItem("https://example.org/b");

                // The item info request is for chrome's plug-in only; the restore is for any.
                PluginCommand received = await client.getCommand("firefox");
                // The info request was queued first but is for chrome only, so firefox receives
                // the restore.
                Assert.Equal(restoreCommand.Id, received.Id);
                // Each command is handed out once; after that the queue answers Noop.
                Assert.Equal(PluginCommandType.Noop, (await client.getCommand("firefox")).Type);

                received = await client.getCommand("chrome");
                Assert.Equal(infoCommand.Id, received.Id);
                Assert.Equal(PluginCommandType.Noop, (await client.getCommand("chrome")).Type);

                // A command withdrawn before the plug-in polls never reaches it; late reports are ignored.
                ICommand cancelled = plugins.RequestExtendedItemInfo();
                plugins.CancelCommand(cancelled);
                Assert.Equal(PluginCommandType.Noop, (await client.getCommand("chrome")).Type);
                await client.commandCompleted(cancelled.Id);
                // WaitOne(0) checks without blocking; the late completion leaves the handle unset.
                Assert.False(cancelled.CompletionHandle.WaitOne(0));
            }
        }

        [Fact]
        public async Task OptionsGetsTheCorsAnswer()
        {
            using (var host = new ServiceHost())
            using (var http = new HttpClient())
            {
                const string PluginOrigin = "chrome-extension://abcdefghijklmnop";
                var options = new HttpRequestMessage(HttpMethod.Options, Endpoint);
                options.Headers.Add("Origin", PluginOrigin);
                HttpResponseMessage response = await http.SendAsync(options);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(PluginOrigin, Header(response, "Access-Control-Allow-Origin"));
                Assert.Equal("POST", Header(response, "Access-Control-Allow-Methods"));
                Assert.Equal("Content-Type", Header(response, "Access-Control-Allow-Headers"));
                // 1800 seconds: the browser may cache this preflight answer for 30 minutes.
                Assert.Equal("1800", Header(response, "Access-Control-Max-Age"));

                // A web page's request names the page in its Origin: it is refused and runs nothing.
                var fromPage = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new StringContent("[1,\"getCommand\",1,0,{\"1\":{\"str\":\"chrome\"}}]") };
                fromPage.Headers.Add("Origin", "https://example.com");
                response = await http.SendAsync(fromPage);
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                Assert.Null(Header(response, "Access-Control-Allow-Origin"));
                // The plug-in is still not connected, which shows the getCommand in the body was
                // never run.
                Assert.False(host.PluginManager.IsPluginConnected("chrome"));
            }
        }

        [Fact]
        public async Task BadBodiesAreAnsweredAndTheServiceGoesOn()
        {
            using (var log = new LogCapture())
            using (new ServiceHost())
            using (var http = new HttpClient())
            using (var client = CreateClient())
            {
                // Not Thrift JSON: the service logs it.
                HttpResponseMessage response = await http.PostAsync(Endpoint, new StringContent("not thrift"));
                Assert.Contains(log.Messages, m => m.Contains("Thrift processing exception"));
                Assert.Contains(log.Messages, m => m.Contains("Http server exception"));

                // A message cut short ends the transport: an empty answer.
                response = await http.PostAsync(Endpoint, new StringContent("[1,\"getCommand\",1,0,{\"1\":{\"str\":\"chr"));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("", await response.Content.ReadAsStringAsync());

                // An unknown method gets a Thrift exception message (type 3) back.
                response = await http.PostAsync(Endpoint, new StringContent("[1,\"noSuchMethod\",1,0,{}]"));
                // A Thrift JSON message is [version, name, type, seqid, ...]; type 3 is an
                // exception reply.
                Assert.StartsWith("[1,\"noSuchMethod\",3,0,", await response.Content.ReadAsStringAsync());

                // After the bad bodies, a well-formed call still gets its normal answer.
                Assert.Equal(PluginCommandType.Noop, (await client.getCommand("chrome")).Type);
            }
        }

        [Fact]
        public async Task WatchdogRestartsTheServerWhenItIsNotStarted()
        {
            using (var log = new LogCapture())
            using (var host = new ServiceHost())
            {
                // Reached by the private field name, so renaming the field breaks this test.
                var server = (HttpServer)typeof(ThriftService).GetField("httpServer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Service);
                server.Stop();
                Assert.Equal(HttpServerState.Stopped, server.State);
                using (var http = new HttpClient())
                {
                    // With the server stopped, the connection itself fails and no HTTP status
                    // comes back.
                    await Assert.ThrowsAsync<HttpRequestException>(() => http.PostAsync(Endpoint, new StringContent("")));
                }

                // The watchdog ticks once a minute; the test shortens its timer's interval on the dispatcher.
                var timer = (DispatcherTimer)typeof(ThriftService).GetField("watchDogTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Service);
                // Goes through Invoke so the change runs on the thread whose dispatcher fires the
                // timer.
                host.Invoke(() => timer.Interval = TimeSpan.FromMilliseconds(100));
                // Allows up to 10 seconds, enough for many 100 ms ticks.
                Assert.True(SpinWait.SpinUntil(() => server.State == HttpServerState.Started, TimeSpan.FromSeconds(10)));
                Assert.Contains(log.Messages, m => m.Contains("Http server in the wrong state: Stopped"));

                using (var client = CreateClient())
                {
                    Assert.Equal(PluginCommandType.Noop, (await client.getCommand("chrome")).Type);
                }
            }
        }

        private static AppService.Client CreateClient()
        {
            return new AppService.Client(new TJsonProtocol(new THttpTransport(Endpoint, new TConfiguration(), null, null)));
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            // Several values are joined with commas; an absent header gives null, so Assert.Null
            // can check it.
            return response.Headers.TryGetValues(name, out IEnumerable<string> values) ? string.Join(",", values) : null;
        }

        /// <summary>
        /// ThriftService built and started on its own thread, which then runs a Dispatcher as the UI thread does; without
        /// an RPC handler, as the capture RPC is tested through the program. Mono's Dispatcher.Invoke from another thread
        /// never returns and its InvokeShutdown does not end the loop, so this runs a DispatcherFrame and reaches it with
        /// BeginInvoke.
        /// </summary>
        private sealed class ServiceHost : IDisposable
        {
            private readonly Thread thread;
            private readonly DispatcherFrame frame = new DispatcherFrame();
            private Dispatcher dispatcher;
            private Exception startFailure;

            public ServiceHost()
            {
                // Set in finally, so the constructor also wakes when the start fails.
                var started = new ManualResetEventSlim();
                this.thread = new Thread(() =>
                {
                    try
                    {
                        this.dispatcher = Dispatcher.CurrentDispatcher;
                        this.Service = new ThriftService(this.PluginManager, null);
                        this.Service.Start();
                    }
                    catch (Exception ex)
                    {
                        this.startFailure = ex;
                        // On failure the thread ends here without running a dispatcher loop.
                        return;
                    }
                    finally
                    {
                        started.Set();
                    }

                    // Runs the dispatcher loop until frame.Continue is set to false in Dispose.
                    Dispatcher.PushFrame(this.frame);
                });
                // Background, so a loop that never ends cannot keep the test process alive.
                this.thread.IsBackground = true;
                this.thread.Start();
                Assert.True(started.Wait(TimeSpan.FromSeconds(10)), "ThriftService did not start");
                // The failure is caught on the service thread and rethrown here on the test
                // thread.
                if (this.startFailure != null)
                {
                    throw new InvalidOperationException("ThriftService did not start", this.startFailure);
                }
            }

            public PluginManager PluginManager { get; } = new PluginManager();

            public ThriftService Service { get; private set; }

            /// <summary>
            /// Uses BeginInvoke and waits on an event, because Dispatcher.Invoke from another
            /// thread never returns on Mono; exceptions thrown on the dispatcher are rethrown here.
            /// </summary>
            public void Invoke(Action action)
            {
                Exception failure = null;
                using (var done = new ManualResetEventSlim())
                {
                    this.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            done.Set();
                        }
                    }));
                    Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "The dispatcher did not run the action");
                }
                if (failure != null)
                {
                    throw new InvalidOperationException("The action failed on the dispatcher", failure);
                }
            }

            public void Dispose()
            {
                this.Invoke(() =>
                {
                    this.Service.Stop();
                    // Ends PushFrame, so the thread can finish; Join then waits at most 10
                    // seconds.
                    this.frame.Continue = false;
                });
                this.thread.Join(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>Adds a memory target for the ThriftServer loggers to NLog's configuration while it lives.</summary>
        private sealed class LogCapture : IDisposable
        {
            /// <summary>
            /// The level comes before the message, so Contains still matches the message text.
            /// </summary>
            private readonly MemoryTarget target = new MemoryTarget { Layout = "${level} ${message}" };
            private readonly LoggingRule rule;

            public LogCapture()
            {
                // With no configuration loaded, Configuration is null and a new one is used.
                LoggingConfiguration config = LogManager.Configuration ?? new LoggingConfiguration();
                // Captures only Warn and above, and only from the ThriftServer loggers.
                this.rule = new LoggingRule("Flashback.ThriftServer.*", LogLevel.Warn, this.target);
                config.LoggingRules.Add(this.rule);
                // Assigning the configuration applies the added rule to the loggers.
                LogManager.Configuration = config;
            }

            public IList<string> Messages
            {
                get
                {
                    // Flushes first so that messages still buffered are in the target before
                    // reading.
                    LogManager.Flush();
                    return this.target.Logs.ToList();
                }
            }

            public void Dispose()
            {
                LogManager.Configuration.LoggingRules.Remove(this.rule);
                // Makes loggers already created drop the removed rule.
                LogManager.ReconfigExistingLoggers();
            }
        }
    }
}
