#nullable enable
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GarmeVia
{
    /// <summary>
    /// The local connection for the paired browser extension: an HTTP server on 127.0.0.1 only.
    /// Every request is a POST with a JSON body and the pairing key in the X-GarmeVia-Key header;
    /// one without the right key is refused before anything is read or run. A request is handed to
    /// the module that waits for it on the host's UI thread (the next idle tick), and its result
    /// goes back as JSON:
    /// <list type="bullet">
    /// <item>/navigate: Plant3DDataManager.Core.BrowserNavigationService.Navigate(body)</item>
    /// <item>/component: Plant3DScriptStudio.Core.BrowserComponentImport.Queue(body)</item>
    /// <item>/ping: answers that the key is accepted</item>
    /// </list>
    /// One Plant session holds the port; a second one cannot start its server.
    /// </summary>
    internal static class BrowserBridgeServer
    {
        internal const int Port = 47615;
        internal const string KeyHeader = "X-GarmeVia-Key";
        private const int MaxBodyBytes = 8 * 1024 * 1024;
        private static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(60);
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private static readonly object SyncRoot = new();
        private static readonly ConcurrentQueue<HostCall> Pending = new();
        private static HttpListener? _listener;
        private static bool _idleAttached;

        public static string Endpoint => $"http://127.0.0.1:{Port}/";

        /// <summary>Read by 014's settings window by reflection.</summary>
        public static bool IsRunning
        {
            get { lock (SyncRoot) return _listener?.IsListening == true; }
        }

        /// <summary>
        /// Starts listening unless already running; after Stop it starts again. A port held by
        /// another session is logged and leaves the server stopped: start-up goes on.
        /// </summary>
        public static void Start()
        {
            lock (SyncRoot)
            {
                if (_listener?.IsListening == true) return;
                var listener = new HttpListener();
                listener.Prefixes.Add(Endpoint);
                try
                {
                    listener.Start();
                }
                catch (Exception ex)
                {
                    try { listener.Close(); } catch { }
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
                    try { listener.Stop(); listener.Close(); }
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

        private static void Listen(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends GetContext with an exception.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string? origin = request.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin))
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                    response.AddHeader("Vary", "Origin");
                }
                if (request.RemoteEndPoint == null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                {
                    Reply(response, 403, Error("FORBIDDEN", "Only this computer can connect."));
                    return;
                }
                if (request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Methods", "POST");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type, " + KeyHeader);
                    Reply(response, 204, null);
                    return;
                }
                if (!BrowserPairing.Matches(request.Headers[KeyHeader]))
                {
                    Reply(response, 401, Error("NOT_PAIRED", "The browser is not paired with this Plant session. Run GARMEVIA_BROWSER_PAIR in Plant 3D and pair the extension with the key shown."));
                    return;
                }
                if (request.HttpMethod != "POST")
                {
                    Reply(response, 405, Error("METHOD", "Use POST."));
                    return;
                }

                string path = request.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant() ?? "";
                string body = ReadBody(request);
                object? result = path switch
                {
                    "/ping" => new { ok = true, application = "GarmeVia" },
                    "/navigate" => Navigate(body),
                    "/component" => RunOnHost(() => Plant3DScriptStudio.Core.BrowserComponentImport.Queue(body)),
                    _ => null
                };
                if (result == null)
                    Reply(response, 404, Error("UNKNOWN_REQUEST", "Unknown request: " + path));
                else
                    Reply(response, 200, result);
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
                try { Reply(response, status, Error(code, ex.Message)); } catch { }
            }
        }

        private static object Navigate(string body)
        {
            using var document = JsonDocument.Parse(body);
            // Cloned, so the arguments outlive the document the handler thread disposes.
            JsonElement args = document.RootElement.Clone();
            return RunOnHost(() => Plant3DDataManager.Core.BrowserNavigationService.Navigate(args));
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            if (request.ContentLength64 > MaxBodyBytes)
                throw new InvalidDataException("The request is too large.");
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = request.InputStream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > MaxBodyBytes)
                    throw new InvalidDataException("The request is too large.");
            }
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        private static object Error(string code, string message) => new { ok = false, code, message };

        private static void Reply(HttpListenerResponse response, int status, object? value)
        {
            response.StatusCode = status;
            response.AddHeader("Cache-Control", "no-store");
            if (value != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, value.GetType(), JsonOptions));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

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
