// Replacement of the unserved NHttp library over System.Net.HttpListener: only the members Flashback's ThriftService uses.
// Like NHttp, the request body is read whole before RequestReceived, and the response (status, headers, body) is buffered
// and sent when the handler returns; an exception of the handler raises UnhandledException and answers 500.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;

namespace NHttp {
	public enum HttpServerState {
		Stopped,
		Starting,
		Started,
		Stopping
	}

	public class HttpServer : IDisposable {
		private readonly object sync = new object();
		private HttpListener listener;

		public IPEndPoint EndPoint { get; set; } = new IPEndPoint(IPAddress.Loopback, 0);
		public HttpServerState State { get; private set; } = HttpServerState.Stopped;

		public event EventHandler<HttpRequestEventArgs> RequestReceived;
		public event EventHandler<HttpExceptionEventArgs> UnhandledException;

		public void Start() {
			lock (sync) {
				if (State != HttpServerState.Stopped) {
					throw new InvalidOperationException("Server is not stopped");
				}
				State = HttpServerState.Starting;
				var newListener = new HttpListener();
				try {
					newListener.Prefixes.Add("http://" + EndPoint.Address + ":" + EndPoint.Port + "/");
					newListener.Start();
				}
				catch {
					newListener.Close();
					State = HttpServerState.Stopped;
					throw;
				}
				listener = newListener;
				State = HttpServerState.Started;
				new Thread(() => Listen(newListener)) { IsBackground = true, Name = "NHttp listener" }.Start();
			}
		}

		public void Stop() {
			lock (sync) {
				if (State != HttpServerState.Started) {
					return;
				}
				State = HttpServerState.Stopping;
				listener.Close();
				listener = null;
				State = HttpServerState.Stopped;
			}
		}

		public void Dispose() {
			Stop();
		}

		private void Listen(HttpListener current) {
			while (true) {
				HttpListenerContext context;
				try {
					context = current.GetContext();
				}
				catch (Exception ex) {
					lock (sync) {
						if (listener != current) {
							return; // stopped
						}
						listener = null;
						State = HttpServerState.Stopped;
					}
					OnUnhandledException(ex);
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Process(context));
			}
		}

		private void Process(HttpListenerContext listenerContext) {
			try {
				var input = new MemoryStream();
				listenerContext.Request.InputStream.CopyTo(input);
				input.Position = 0;
				var context = new HttpContext(new HttpRequest(listenerContext.Request, input), new HttpResponse());
				RequestReceived?.Invoke(this, new HttpRequestEventArgs(context));
				context.Response.WriteTo(listenerContext.Response);
			}
			catch (Exception ex) {
				OnUnhandledException(ex);
				try {
					listenerContext.Response.StatusCode = 500;
					listenerContext.Response.KeepAlive = false;
					listenerContext.Response.Close();
				}
				catch (Exception) {
				}
			}
		}

		private void OnUnhandledException(Exception exception) {
			UnhandledException?.Invoke(this, new HttpExceptionEventArgs(exception));
		}
	}

	public class HttpRequestEventArgs : EventArgs {
		public HttpRequestEventArgs(HttpContext context) {
			Context = context;
		}

		public HttpContext Context { get; }
		public HttpResponse Response => Context.Response;
	}

	public class HttpExceptionEventArgs : EventArgs {
		public HttpExceptionEventArgs(Exception exception) {
			Exception = exception;
		}

		public Exception Exception { get; }
	}

	public class HttpContext {
		public HttpContext(HttpRequest request, HttpResponse response) {
			Request = request;
			Response = response;
		}

		public HttpRequest Request { get; }
		public HttpResponse Response { get; }
	}

	public class HttpRequest {
		internal HttpRequest(HttpListenerRequest request, Stream input) {
			HttpMethod = request.HttpMethod;
			Headers = request.Headers;
			InputStream = input;
		}

		public string HttpMethod { get; }
		public NameValueCollection Headers { get; }
		public Stream InputStream { get; }
	}

	public class HttpResponse {
		public int StatusCode { get; set; } = 200;
		public DateTime ExpiresAbsolute { get; set; }
		public NameValueCollection Headers { get; } = new NameValueCollection();
		public Stream OutputStream { get; } = new MemoryStream();

		internal void WriteTo(HttpListenerResponse response) {
			response.StatusCode = StatusCode;
			foreach (string name in Headers) {
				if (string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase)) {
					response.KeepAlive = !string.Equals(Headers[name], "close", StringComparison.OrdinalIgnoreCase);
				}
				else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) {
					response.ContentType = Headers[name];
				}
				else if (!string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) {
					response.Headers[name] = Headers[name];
				}
			}
			if (ExpiresAbsolute != default(DateTime)) {
				response.Headers["Expires"] = ExpiresAbsolute.ToUniversalTime().ToString("R");
			}
			byte[] body = ((MemoryStream)OutputStream).ToArray();
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}
