// Stand-in for an OData v4 service, which cannot be had here: serves the entity sets of a JSON file
// ({ "Tags": [ { ... }, ... ], ... }) read-only at http://127.0.0.1:<port>/odata/<EntitySet>, with
// the query options the Data Bridge sends: $select, $filter (eq, and, parentheses; string, number,
// true/false/null literals) and server-driven paging (Prefer: odata.maxpagesize=N, answered with
// @odata.nextLink carrying $skiptoken). Anything else is refused with 400 or 404, as a service would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ODataStandIn
{
    public static class Program
    {
        /// <summary>
        /// ODataStandIn.exe data.json: serves the file's entity sets, writes the service root as its
        /// first line and each request's query string as a line after it, and stops when its
        /// standard input closes.
        /// </summary>
        public static int Main(string[] args)
        {
            // Anything other than one data file argument exits with 2 before a port is taken.
            if (args.Length != 1) { Console.Error.WriteLine("usage: ODataStandIn data.json"); return 2; }
            using var server = new ODataStandInServer(args[0]);
            // Query lines and the service root line share Console.Out, so both write under the
            // same lock and flush at once; a reader never sees them interleaved.
            server.Requested += query => { lock (Console.Out) { Console.Out.WriteLine("QUERY " + query); Console.Out.Flush(); } };
            lock (Console.Out) { Console.Out.WriteLine(server.ServiceRoot); Console.Out.Flush(); }
            while (Console.In.ReadLine() != null) { }
            return 0;
        }
    }

    public sealed class ODataStandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<JsonObject>> _sets;
        private readonly Thread _thread;
        private int _requests;

        /// <summary>Starts serving the JSON file's entity sets on a free loopback port.</summary>
        public ODataStandInServer(string jsonFile)
        {
            var root = JsonNode.Parse(File.ReadAllText(jsonFile)) as JsonObject
                ?? throw new InvalidDataException("The stand-in's data file must hold an object of entity sets.");
            _sets = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
            foreach (var pair in root)
                _sets[pair.Key] = (pair.Value as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var port = FreePort();
            ServiceRoot = $"http://127.0.0.1:{port}/odata";
            _listener.Prefixes.Add(ServiceRoot + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "OData stand-in" };
            _thread.Start();
        }

        /// <summary>The service root URL (no trailing slash).</summary>
        public string ServiceRoot { get; }

        /// <summary>How many requests were answered (pages count one each).</summary>
        public int Requests => _requests;

        /// <summary>The query strings received, in order.</summary>
        public List<string> Queries { get; } = new List<string>();

        /// <summary>Raised with each request's query string.</summary>
        public event Action<string>? Requested;

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                try { Handle(context); }
                catch (Exception ex) { Respond(context, 500, Error("500", ex.Message)); }
                Interlocked.Increment(ref _requests);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            lock (Queries) Queries.Add(request.Url!.Query);
            Requested?.Invoke(request.Url!.Query);
            if (request.HttpMethod != "GET") { Respond(context, 405, Error("405", "The stand-in is read-only.")); return; }
            var rootPath = new Uri(ServiceRoot + "/").AbsolutePath;
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            var name = path.StartsWith(rootPath, StringComparison.Ordinal) ? path.Substring(rootPath.Length).Trim('/') : "";
            if (name.Length == 0)
            {
                var service = new JsonObject { ["value"] = new JsonArray(_sets.Keys.Select(k => (JsonNode)new JsonObject { ["name"] = k, ["kind"] = "EntitySet", ["url"] = k }).ToArray()) };
                Respond(context, 200, service);
                return;
            }
            // $metadata is no entity set, so it gets 404 here, while an OData v4 service answers
            // it with its CSDL document.
            if (!_sets.TryGetValue(name, out var entities)) { Respond(context, 404, Error("404", "Resource not found for the segment '" + name + "'.")); return; }

            var query = ParseQuery(request.Url.Query);
            IEnumerable<JsonObject> rows = entities;
            // Only $filter, $select and $skiptoken are read; $top, $orderby and other options are
            // ignored here, while an OData v4 service applies them.
            if (query.TryGetValue("$filter", out var filterText))
            {
                Func<JsonObject, bool> filter;
                try { filter = new FilterParser(filterText).Parse(); }
                catch (FormatException ex) { Respond(context, 400, Error("400", ex.Message)); return; }
                rows = rows.Where(filter);
            }
            string[]? select = null;
            if (query.TryGetValue("$select", out var selectText))
                select = selectText.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            var all = rows.ToList();
            var skip = 0;
            if (query.TryGetValue("$skiptoken", out var token) && !int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out skip))
            { Respond(context, 400, Error("400", "Invalid $skiptoken.")); return; }
            var pageSize = PageSize(request.Headers["Prefer"]);
            var page = all.Skip(skip).Take(pageSize ?? int.MaxValue).ToList();

            var body = new JsonObject { ["@odata.context"] = ServiceRoot + "/$metadata#" + name };
            var value = new JsonArray();
            foreach (var entity in page)
            {
                var item = new JsonObject();
                foreach (var pair in entity)
                    if (select == null || select.Contains(pair.Key, StringComparer.Ordinal))
                        item[pair.Key] = pair.Value?.DeepClone();
                if (select != null)
                    foreach (var missing in select.Where(s => !entity.ContainsKey(s))) item[missing] = null;
                value.Add(item);
            }
            body["value"] = value;
            if (pageSize != null && skip + page.Count < all.Count)
            {
                var next = new List<string>();
                if (selectText != null) next.Add("$select=" + Uri.EscapeDataString(selectText));
                if (filterText != null) next.Add("$filter=" + Uri.EscapeDataString(filterText));
                next.Add("$skiptoken=" + (skip + page.Count).ToString(CultureInfo.InvariantCulture));
                body["@odata.nextLink"] = ServiceRoot + "/" + Uri.EscapeDataString(name) + "?" + string.Join("&", next);
                context.Response.AddHeader("Preference-Applied", "odata.maxpagesize=" + pageSize.Value.ToString(CultureInfo.InvariantCulture));
            }
            Respond(context, 200, body);
        }

        private static int? PageSize(string? prefer)
        {
            if (string.IsNullOrEmpty(prefer)) return null;
            foreach (var part in prefer!.Split(','))
            {
                var pair = part.Split('=');
                if (pair.Length == 2 && pair[0].Trim().Equals("odata.maxpagesize", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(pair[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var size) && size > 0)
                    return size;
            }
            return null;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = part.IndexOf('=');
                var key = Uri.UnescapeDataString(index < 0 ? part : part.Substring(0, index));
                var value = index < 0 ? "" : Uri.UnescapeDataString(part.Substring(index + 1).Replace('+', ' '));
                result[key] = value;
            }
            return result;
        }

        private static JsonObject Error(string code, string message)
            => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        private static void Respond(HttpListenerContext context, int status, JsonNode body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            // One request a connection: no keep-alive connection outlives a stopped server.
            context.Response.KeepAlive = false;
            context.Response.ContentType = "application/json;odata.metadata=minimal";
            context.Response.AddHeader("OData-Version", "4.0");
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
            _thread.Join(2000);
        }

        /// <summary>$filter: comparisons "Property eq literal", joined with and, in parentheses.</summary>
        private sealed class FilterParser
        {
            private readonly string _text;
            private int _position;

            public FilterParser(string text) { _text = text; }

            public Func<JsonObject, bool> Parse()
            {
                var result = ParseAnd();
                SkipSpace();
                if (_position != _text.Length) throw new FormatException("The stand-in understands only 'eq' comparisons joined with 'and' in $filter.");
                return result;
            }

            private Func<JsonObject, bool> ParseAnd()
            {
                var left = ParseTerm();
                while (TryKeyword("and"))
                {
                    var first = left;
                    var right = ParseTerm();
                    left = e => first(e) && right(e);
                }
                return left;
            }

            private Func<JsonObject, bool> ParseTerm()
            {
                SkipSpace();
                if (Peek() == '(')
                {
                    _position++;
                    var inner = ParseAnd();
                    SkipSpace();
                    if (Peek() != ')') throw new FormatException("Missing ')' in $filter.");
                    _position++;
                    return inner;
                }
                var property = ReadIdentifier();
                // Only eq is evaluated; ne, gt, or and functions give 400 here, while an OData v4
                // service evaluates them.
                if (!TryKeyword("eq")) throw new FormatException("The stand-in understands only 'eq' comparisons in $filter.");
                var literal = ReadLiteral();
                return entity =>
                {
                    entity.TryGetPropertyValue(property, out var value);
                    return Same(value, literal);
                };
            }

            private static bool Same(JsonNode? value, JsonNode? literal)
            {
                if (literal == null) return value == null;
                if (value == null) return false;
                var left = value.GetValue<JsonElement>();
                var right = literal.GetValue<JsonElement>();
                if (left.ValueKind == JsonValueKind.Number && right.ValueKind == JsonValueKind.Number)
                    return left.GetDecimal() == right.GetDecimal();
                if (left.ValueKind != right.ValueKind) return false;
                return left.ValueKind == JsonValueKind.String ? left.GetString() == right.GetString() : left.GetRawText() == right.GetRawText();
            }

            private JsonNode? ReadLiteral()
            {
                SkipSpace();
                if (Peek() == '\'')
                {
                    var text = new StringBuilder();
                    _position++;
                    while (true)
                    {
                        if (_position >= _text.Length) throw new FormatException("Unterminated string in $filter.");
                        var c = _text[_position++];
                        if (c == '\'')
                        {
                            if (Peek() == '\'') { text.Append('\''); _position++; continue; }
                            break;
                        }
                        text.Append(c);
                    }
                    return JsonValue.Create(JsonDocument.Parse(JsonSerializer.Serialize(text.ToString())).RootElement);
                }
                var start = _position;
                while (_position < _text.Length && !char.IsWhiteSpace(_text[_position]) && _text[_position] != ')') _position++;
                var word = _text.Substring(start, _position - start);
                if (word == "null") return null;
                if (word == "true" || word == "false" || decimal.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return JsonValue.Create(JsonDocument.Parse(word).RootElement);
                throw new FormatException("Unsupported literal '" + word + "' in $filter.");
            }

            private string ReadIdentifier()
            {
                SkipSpace();
                var start = _position;
                while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_')) _position++;
                if (_position == start) throw new FormatException("A property name was expected in $filter.");
                return _text.Substring(start, _position - start);
            }

            private bool TryKeyword(string keyword)
            {
                SkipSpace();
                if (string.Compare(_text, _position, keyword, 0, keyword.Length, StringComparison.Ordinal) != 0) return false;
                var end = _position + keyword.Length;
                if (end < _text.Length && !char.IsWhiteSpace(_text[end]) && _text[end] != '(') return false;
                _position = end;
                return true;
            }

            private char Peek() => _position < _text.Length ? _text[_position] : '\0';

            private void SkipSpace()
            {
                while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++;
            }
        }
    }
}
