#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GarmeVia
{
    /// <summary>
    /// The local connection for the paired browser extension: an HTTP/1.1 server on 127.0.0.1 only.
    /// Every request is a POST with a JSON body and the pairing key in the X-GarmeVia-Key header;
    /// one without the right key is refused before anything is run. A request is handed to the
    /// module that waits for it on the host's UI thread (the next idle tick), and its result goes
    /// back as JSON:
    /// <list type="bullet">
    /// <item>/navigate: Plant3DDataManager.Core.BrowserNavigationService.Navigate(body)</item>
    /// <item>/component: Plant3DScriptStudio.Core.BrowserComponentImport.Queue(body)</item>
    /// <item>/ping: answers that the key is accepted</item>
    /// </list>
    /// One Plant session holds the port; a second one cannot start its server. Connections are
    /// served with blocking reads on their own threads, one request each.
    /// </summary>
    internal static class BrowserBridgeServer
    {
        internal const int Port = 47615;
        internal const string KeyHeader = "X-GarmeVia-Key";
        private const int MaxHeaderBytes = 16 * 1024;
        private const int MaxBodyBytes = 8 * 1024 * 1024;
        private static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(60);
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private static readonly object SyncRoot = new();
        private static readonly ConcurrentQueue<HostCall> Pending = new();
        private static TcpListener? _listener;
        private static bool _idleAttached;

        public static string Endpoint => $"http://127.0.0.1:{Port}/";

        /// <summary>Read by 014's settings window by reflection.</summary>
        public static bool IsRunning
        {
            get { lock (SyncRoot) return _listener != null; }
        }

        /// <summary>
        /// Starts listening unless already running; after Stop it starts again. A port held by
        /// another session is logged and leaves the server stopped: start-up goes on.
        /// </summary>
        public static void Start()
        {
            lock (SyncRoot)
            {
                if (_listener != null) return;
                // No other program may listen on the port, or take it over, while it is held.
                var listener = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
                try
                {
                    listener.Start();
                }
                catch (Exception ex)
                {
                    ToolkitLog.Error("Browser connection start", ex);
                    return;
                }
                _listener = listener;
                // Requests run on the idle tick of the thread that started the server, the host's
                // UI thread.
                if (!_idleAttached)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += RunPendingOnIdle;
                    _idleAttached = true;
                }
                new Thread(() => Listen(listener)) { IsBackground = true, Name = "GarmeVia browser connection" }.Start();
            }
        }

        public static void Stop()
        {
            lock (SyncRoot)
            {
                var listener = _listener;
                _listener = null;
                if (listener != null)
                {
                    try { listener.Stop(); }
                    catch (Exception ex) { ToolkitLog.Error("Browser connection stop", ex); }
                }
                if (_idleAttached)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= RunPendingOnIdle;
                    _idleAttached = false;
                }
            }
            // Calls still waiting are answered, not left to time out.
            while (Pending.TryDequeue(out var call))
                call.Fail(new InvalidOperationException("The Plant 3D browser connection stopped."));
        }

        private static void Listen(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends AcceptTcpClient with an exception.
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "GarmeVia browser request" }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 10000;
                    var stream = client.GetStream();
                    var (status, value, origin) = Handle(client, stream);
                    Reply(stream, status, value, origin);
                    // The browser closes first once it has the answer (Connection: close), so the
                    // port is free again at once after Stop. What it still sends (the body of a
                    // refused request) is read and dropped meanwhile, so closing does not reset the
                    // connection before it has read the answer.
                    client.ReceiveTimeout = 2000;
                    Drain(stream);
                }
                catch (Exception ex)
                {
                    // The browser went away or sent something that is not HTTP: nothing to answer.
                    ToolkitLog.Error("Browser connection request", ex);
                }
            }
        }

        private static void Drain(Stream stream)
        {
            var rest = new byte[8192];
            try
            {
                for (long total = 0; total < MaxBodyBytes; )
                {
                    int n = stream.Read(rest, 0, rest.Length);
                    if (n <= 0) return;
                    total += n;
                }
            }
            catch (IOException)
            {
                // The browser kept the connection open or reset it: it has its answer either way.
            }
        }

        private static (int Status, object? Value, string? Origin) Handle(TcpClient client, NetworkStream stream)
        {
            if (client.Client.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address))
                return (403, Error("FORBIDDEN", "Only this computer can connect."), null);

            var (method, path, headers) = ReadHead(stream);
            headers.TryGetValue("Origin", out string? origin);
            if (method == "OPTIONS")
                return (204, null, origin);
            if (!headers.TryGetValue(KeyHeader, out string? key) || !BrowserPairing.Matches(key))
                return (401, Error("NOT_PAIRED", "The browser is not paired with this Plant session. Run GARMEVIA_BROWSER_PAIR in Plant 3D and pair the extension with the key shown."), origin);
            if (method != "POST")
                return (405, Error("METHOD", "Use POST."), origin);

            try
            {
                string body = ReadBody(stream, headers);
                object? result = path.TrimEnd('/').ToLowerInvariant() switch
                {
                    "/ping" => new { ok = true, application = "GarmeVia" },
                    "/navigate" => Navigate(body),
                    "/component" => RunOnHost(() => Plant3DScriptStudio.Core.BrowserComponentImport.Queue(body)),
                    _ => null
                };
                return result == null
                    ? (404, Error("UNKNOWN_REQUEST", "Unknown request: " + path), origin)
                    : (200, result, origin);
            }
            catch (Exception ex)
            {
                var (status, code) = ex switch
                {
                    ArgumentException or JsonException => (400, "BAD_REQUEST"),
                    InvalidDataException => (413, "TOO_LARGE"),
                    TimeoutException => (503, "BUSY"),
                    InvalidOperationException => (409, "REFUSED"),
                    _ => (500, "FAILED")
                };
                if (status == 500) ToolkitLog.Error("Browser connection request", ex);
                return (status, Error(code, ex.Message), origin);
            }
        }

        private static object Navigate(string body)
        {
            using var document = JsonDocument.Parse(body);
            // Cloned, so the arguments outlive the document this thread disposes.
            JsonElement args = document.RootElement.Clone();
            // Licensed as the component import is: refused (409) without a valid licence.
            return RunOnHost(() => Plant3DScriptStudio.Commands.CheckLicense()
                ? Plant3DDataManager.Core.BrowserNavigationService.Navigate(args)
                : throw new InvalidOperationException("A valid GarmeVia license is required."));
        }

        /// <summary>The request line and headers, read up to the blank line that ends them.</summary>
        private static (string Method, string Path, Dictionary<string, string> Headers) ReadHead(Stream stream)
        {
            var head = new MemoryStream();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("The connection closed before the request was complete.");
                head.WriteByte((byte)b);
                if (head.Length > MaxHeaderBytes) throw new InvalidDataException("The request headers are too large.");
                byte[] data = head.GetBuffer();
                long n = head.Length;
                if (n >= 4 && data[n - 4] == '\r' && data[n - 3] == '\n' && data[n - 2] == '\r' && data[n - 1] == '\n')
                    break;
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3) throw new IOException("Not an HTTP request.");
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string target = requestLine[1];
            int query = target.IndexOf('?');
            return (requestLine[0].ToUpperInvariant(), query < 0 ? target : target.Substring(0, query), headers);
        }

        private static string ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            if (headers.TryGetValue("Transfer-Encoding", out string? encoding) && encoding.Length > 0)
                throw new ArgumentException("Send the request with a Content-Length.");
            long length = headers.TryGetValue("Content-Length", out string? text) && long.TryParse(text, out long parsed) ? parsed : 0;
            if (length < 0) throw new ArgumentException("Invalid Content-Length.");
            if (length > MaxBodyBytes) throw new InvalidDataException("The request is too large.");
            var body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(body, read, (int)length - read);
                if (n <= 0) throw new IOException("The connection closed before the request was complete.");
                read += n;
            }
            return Encoding.UTF8.GetString(body);
        }

        private static object Error(string code, string message) => new { ok = false, code, message };

        /// <summary>
        /// Writes the answer and closes: one request a connection, so no connection outlives a Stop.
        /// </summary>
        private static void Reply(Stream stream, int status, object? value, string? origin)
        {
            byte[] body = value == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, value.GetType(), JsonOptions));
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
            if (value != null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Cache-Control: no-store\r\nConnection: close\r\n");
            if (!string.IsNullOrEmpty(origin))
            {
                head.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\nVary: Origin\r\n");
                head.Append("Access-Control-Allow-Methods: POST\r\nAccess-Control-Allow-Headers: Content-Type, ").Append(KeyHeader).Append("\r\n");
            }
            head.Append("\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string Reason(int status) => status switch
        {
            200 => "OK", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden",
            404 => "Not Found", 405 => "Method Not Allowed", 409 => "Conflict", 413 => "Payload Too Large",
            503 => "Service Unavailable", _ => "Internal Server Error"
        };

        /// <summary>
        /// Hands the call to the host's UI thread and waits for it. A call not started within the
        /// timeout is dropped, so a late navigation never surprises the user.
        /// </summary>
        private static object RunOnHost(Func<object> work)
        {
            var call = new HostCall(work);
            Pending.Enqueue(call);
            if (!IsRunning)
                call.Fail(new InvalidOperationException("The Plant 3D browser connection stopped."));
            return call.Wait(HostTimeout);
        }

        private static void RunPendingOnIdle(object sender, EventArgs e)
        {
            while (Pending.TryDequeue(out var call))
                call.Run();
        }

        private sealed class HostCall
        {
            private const int Waiting = 0, Running = 1, Finished = 2;
            private readonly Func<object> _work;
            private readonly ManualResetEventSlim _done = new(false);
            private int _state;
            private object? _result;
            private Exception? _error;

            public HostCall(Func<object> work) => _work = work;

            public void Run()
            {
                if (Interlocked.CompareExchange(ref _state, Running, Waiting) != Waiting) return;
                try { _result = _work(); }
                catch (Exception ex) { _error = ex; }
                _state = Finished;
                _done.Set();
            }

            public void Fail(Exception error)
            {
                if (Interlocked.CompareExchange(ref _state, Finished, Waiting) != Waiting) return;
                _error = error;
                _done.Set();
            }

            public object Wait(TimeSpan timeout)
            {
                if (!_done.Wait(timeout))
                {
                    Fail(new TimeoutException("Plant 3D is busy. Finish the current command and try again."));
                    // A call that had already started is waited for to the end.
                    _done.Wait();
                }
                if (_error != null) ExceptionDispatchInfo.Capture(_error).Throw();
                return _result!;
            }
        }
    }
}
