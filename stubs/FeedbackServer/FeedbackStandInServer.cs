// Plain stand-in of the feedback service that receives feedback and diagnostic reports (a
// server of the maker's, not reachable here). It listens on loopback, takes multipart form POSTs
// at /srv/feedback and keeps what arrived: each report in a folder of its own, a file per form
// field and the attached file as sent. Any other path answers 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FeedbackServer
{
    public sealed class FeedbackStandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly string folder;

        private int received;

        public FeedbackStandInServer(string folder, int port = 0)
        {
            this.folder = folder;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            this.FeedbackUri = new Uri("http://127.0.0.1:" + port + "/srv/feedback");
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.listener.Start();
            Task.Run(this.Serve);
        }

        /// <summary>Where reports are to be posted.</summary>
        public Uri FeedbackUri { get; }

        /// <summary>The folders of the reports received so far, oldest first.</summary>
        public string[] Reports => Directory.Exists(this.folder) ? Directory.GetDirectories(this.folder).OrderBy(d => d).ToArray() : new string[0];

        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "feedback-standin");
            using (var server = new FeedbackStandInServer(folder, port))
            {
                Console.WriteLine("Feedback stand-in at {0}, keeping reports in {1}. Enter ends it.", server.FeedbackUri, folder);
                Console.ReadLine();
            }

            return 0;
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private async Task Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    context.Response.StatusCode = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == this.FeedbackUri.AbsolutePath
                        ? await this.Keep(context.Request)
                        : 404;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 400;
                }

                context.Response.Close();
            }
        }

        private async Task<int> Keep(HttpListenerRequest request)
        {
            var body = new StreamContent(request.InputStream);
            body.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            var parts = await body.ReadAsMultipartAsync();
            var report = Path.Combine(this.folder, (++this.received).ToString("D4"));
            Directory.CreateDirectory(report);
            foreach (var part in parts.Contents)
            {
                var disposition = part.Headers.ContentDisposition;
                var name = (disposition?.FileName ?? disposition?.Name ?? "part").Trim('"');
                File.WriteAllBytes(Path.Combine(report, Path.GetFileName(name)), await part.ReadAsByteArrayAsync());
            }

            Console.WriteLine("Received report {0}: {1}", report, string.Join(", ", Directory.GetFiles(report).Select(Path.GetFileName)));
            return 200;
        }
    }
}
