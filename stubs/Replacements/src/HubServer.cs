// Replacement for the SignalR 2 self-host (OWIN HttpListener + hub dispatcher): the wire protocol of the 2.4.2 .NET client, serverSentEvents and longPolling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    internal sealed class HubServer : IDisposable
    {
        private static readonly ConcurrentDictionary<string, Conn> Conns = new ConcurrentDictionary<string, Conn>();
        private static readonly JsonSerializer Json = new JsonSerializer();
        private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10), DisconnectTimeout = TimeSpan.FromSeconds(30), PollWait = TimeSpan.FromSeconds(20);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _path;
        private readonly bool _cors;
        private readonly Timer _sweep;
        private volatile bool _stopped;

        public HubServer(string url, IDictionary<string, object> properties)
        {
            _path = properties.TryGetValue("signalr.Path", out var path) ? (string)path : null;
            _cors = properties.TryGetValue("cors.Options", out var cors) && ((CorsOptions)cors).AllowAnyOrigin;
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HubServer " + url }.Start();
            _sweep = new Timer(_ => Sweep(), null, 5000, 5000);
        }

        public void Dispose()
        {
            if (_stopped) return;
            _stopped = true;
            _sweep.Dispose();
            foreach (var conn in Conns.Values.Where(c => c.Server == this))
                if (Conns.TryRemove(conn.Id, out _)) conn.Close();
            _listener.Close();
        }

        private void Listen()
        {
            while (!_stopped)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { if (_stopped) return; continue; }
                new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                var origin = req.Headers["Origin"];
                if (_cors && origin != null)
                {
                    res.AddHeader("Access-Control-Allow-Origin", origin);
                    res.AddHeader("Access-Control-Allow-Credentials", "true");
                }
                if (req.HttpMethod == "OPTIONS" && _cors)
                {
                    res.AddHeader("Access-Control-Allow-Methods", req.Headers["Access-Control-Request-Method"] ?? "GET, POST");
                    res.AddHeader("Access-Control-Allow-Headers", req.Headers["Access-Control-Request-Headers"] ?? "Content-Type");
                    Write(res, 204, "");
                    return;
                }
                var path = req.Url.AbsolutePath.TrimEnd('/');
                if (_path == null || !path.StartsWith(_path + "/", StringComparison.OrdinalIgnoreCase))
                {
                    Write(res, 404, "Not found");
                    return;
                }
                var q = req.QueryString;
                var op = path.Substring(_path.Length + 1).ToLowerInvariant();
                if (op == "negotiate") { Negotiate(res, q); return; }
                if (op == "ping") { Reply(res, new JObject { ["Response"] = "pong" }); return; }
                var token = q["connectionToken"];
                if (string.IsNullOrEmpty(token))
                {
                    Write(res, 400, "The connection token is missing.");
                    return;
                }
                // Any token creates a connection here, even one that negotiate never issued;
                // SignalR itself issues a protected token that wraps the connection id, and it
                // rejects a request whose token it cannot unprotect.
                var conn = Conns.GetOrAdd(token, id => new Conn(id, this, HubsOf(q), q));
                var transport = q["transport"];
                switch (op)
                {
                    case "connect":
                    case "reconnect":
                        // OnConnected runs only on connect; SignalR calls OnReconnected on a
                        // reconnect, which this stub never does.
                        if (op == "connect")
                            foreach (var hub in conn.Hubs) Fire(conn, hub, q, h => h.OnConnected());
                        // The client's messageId is not read, so a reconnect does not replay from
                        // a message cursor as SignalR does; only messages still pending on this
                        // connection are delivered.
                        if (transport == "serverSentEvents") Stream(conn, res, op == "connect");
                        else if (transport == "longPolling" && op == "connect") Reply(res, JObject.Parse(Frame(conn, new string[0], true)));
                        else if (transport == "longPolling") Poll(conn, res);
                        else Write(res, 400, "Unsupported transport: " + transport);
                        break;
                    case "poll":
                        Poll(conn, res);
                        break;
                    case "start":
                        Reply(res, new JObject { ["Response"] = "started" });
                        break;
                    case "send":
                        string body;
                        using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8)) body = reader.ReadToEnd();
                        Reply(res, Invoke(conn, FormValue(body, "data"), q));
                        break;
                    case "abort":
                        if (Conns.TryRemove(conn.Id, out _)) Disconnect(conn, true);
                        Write(res, 200, "");
                        break;
                    default:
                        Write(res, 404, "Not found");
                        break;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("HubServer: " + e);
                try { Write(res, 500, e.Message); } catch { }
            }
        }

        private void Negotiate(HttpListenerResponse res, NameValueCollection q)
        {
            var missing = HubNames(q).FirstOrDefault(n => FindHub(n) == null);
            if (missing != null)
            {
                Write(res, 400, "'" + missing + "' Hub could not be resolved.");
                return;
            }
            var id = Guid.NewGuid().ToString();
            // TryWebSockets is false because only serverSentEvents and longPolling are served,
            // while SignalR also offers webSockets and foreverFrame; the connection token is the
            // plain connection id, not a protected value.
            Reply(res, new JObject
            {
                ["Url"] = _path, ["ConnectionToken"] = id, ["ConnectionId"] = id,
                ["KeepAliveTimeout"] = KeepAlive.TotalSeconds * 2, ["DisconnectTimeout"] = DisconnectTimeout.TotalSeconds,
                ["ConnectionTimeout"] = 110.0, ["TryWebSockets"] = false, ["ProtocolVersion"] = q["clientProtocol"] ?? "1.5",
                ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
            });
        }

        // Server-sent events: "initialized", the init frame (S=1) on connect, then message frames or "{}" keep-alives.
        private void Stream(Conn conn, HttpListenerResponse res, bool init)
        {
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            res.AddHeader("Cache-Control", "no-cache");
            var gen = conn.NewReceiver();
            try
            {
                var output = res.OutputStream;
                Event(output, "initialized");
                if (init) Event(output, Frame(conn, new string[0], true));
                while (!_stopped && conn.Receiving(gen))
                {
                    var messages = conn.Take(KeepAlive, gen);
                    Event(output, messages == null ? "{}" : Frame(conn, messages, false));
                }
            }
            catch (Exception) { }
            finally
            {
                conn.EndReceiver();
                try { res.Close(); } catch { }
            }
        }

        private void Poll(Conn conn, HttpListenerResponse res)
        {
            var gen = conn.NewReceiver();
            try { Reply(res, JObject.Parse(Frame(conn, conn.Take(PollWait, gen) ?? new string[0], false))); }
            finally { conn.EndReceiver(); }
        }

        private static void Event(Stream output, string data)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private static string Frame(Conn conn, string[] messages, bool init)
        {
            return "{\"C\":\"" + Interlocked.Increment(ref conn.Cursor) + "\"" + (init ? ",\"S\":1" : "")
                + ",\"M\":[" + string.Join(",", messages) + "]}";
        }

        private void Sweep()
        {
            foreach (var conn in Conns.Values.Where(c => c.Server == this && c.Idle > DisconnectTimeout))
                if (Conns.TryRemove(conn.Id, out _)) Disconnect(conn, false);
        }

        private static void Disconnect(Conn conn, bool stopCalled)
        {
            conn.Close();
            foreach (var hub in conn.Hubs) Fire(conn, hub, conn.Query, h => h.OnDisconnected(stopCalled));
        }

        private static void Fire(Conn conn, Type hub, NameValueCollection q, Func<Hub, Task> call)
        {
            try { Call(conn, hub, q, call).Wait(); }
            catch (Exception e) { Trace.TraceError("HubServer: " + hub.Name + ": " + e); }
        }

        private static T Call<T>(Conn conn, Type hubType, NameValueCollection q, Func<Hub, T> call)
        {
            var hub = (Hub)Activator.CreateInstance(hubType);
            hub.Context = new HubCallerContext(conn.Id, q);
            hub.Clients = new HubConnectionContext(hubType.Name, conn.Id);
            return call(hub);
        }

        // A hub call {"H","M","A","I"}: the result {"I","R"} or {"I","E"} goes back as the send response.
        private static JObject Invoke(Conn conn, string data, NameValueCollection q)
        {
            var call = JObject.Parse(data);
            var result = new JObject { ["I"] = (string)call["I"] };
            try
            {
                var hubType = FindHub((string)call["H"]) ?? throw new InvalidOperationException("'" + call["H"] + "' Hub could not be resolved.");
                var args = call["A"] as JArray ?? new JArray();
                var name = (string)call["M"];
                // Methods are matched by name and argument count only; a HubMethodName attribute
                // is not honoured as it is in SignalR, and any caller state (S) in the call is
                // neither read nor sent back.
                var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                        m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !m.IsSpecialName && m.GetParameters().Length == args.Count
                        && m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(Hub)))
                    ?? throw new MissingMethodException("'" + name + "' method could not be resolved on hub '" + hubType.Name + "'.");
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, Json)).ToArray();
                var value = Call(conn, hubType, q, h => method.Invoke(h, values));
                var returns = method.ReturnType;
                if (value is Task task)
                {
                    task.GetAwaiter().GetResult();
                    returns = returns.IsGenericType ? returns.GetGenericArguments()[0] : typeof(void);
                    value = returns == typeof(void) ? null : task.GetType().GetProperty("Result").GetValue(task);
                }
                if (returns != typeof(void)) result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Json);
            }
            catch (Exception e)
            {
                // The exception's own message always goes back to the caller; SignalR sends it
                // only when detailed errors are enabled, and otherwise returns a generic error
                // that names the hub method.
                result["E"] = ((e as TargetInvocationException)?.InnerException ?? e).Message;
            }
            return result;
        }

        /// <summary>
        /// Messages are queued in memory on each matching connection, chosen only by hub name and
        /// connection id, with no group routing or scaleout as in SignalR.
        /// </summary>
        internal static void Send(string hub, string method, object[] args, Func<string, bool> to)
        {
            var message = new JObject { ["H"] = hub, ["M"] = method, ["A"] = JArray.FromObject(args, Json) }.ToString(Formatting.None);
            foreach (var conn in Conns.Values)
                if (conn.Hubs.Any(h => h.Name.Equals(hub, StringComparison.OrdinalIgnoreCase)) && to(conn.Id)) conn.Add(message);
        }

        private static IEnumerable<string> HubNames(NameValueCollection q)
        {
            var data = q["connectionData"];
            if (string.IsNullOrEmpty(data)) return new string[0];
            return JArray.Parse(data).Select(h => (string)(h["Name"] ?? h["name"]));
        }

        private static Type[] HubsOf(NameValueCollection q)
        {
            return HubNames(q).Select(FindHub).Where(t => t != null).ToArray();
        }

        private static readonly ConcurrentDictionary<string, Type> HubTypes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Hubs are matched by class name only; SignalR also resolves a hub by the name in its
        /// HubName attribute.
        /// </summary>
        private static Type FindHub(string name)
        {
            if (name == null) return null;
            if (HubTypes.TryGetValue(name, out var found)) return found;
            found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(TypesOf)
                .FirstOrDefault(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : HubTypes.GetOrAdd(name, found);
        }

        internal static Type[] TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            catch (Exception) { return new Type[0]; }
        }

        private static string FormValue(string body, string key)
        {
            foreach (var pair in body.Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]) == key) return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
            throw new InvalidOperationException("The form field '" + key + "' is missing.");
        }

        private static void Reply(HttpListenerResponse res, JToken json)
        {
            Write(res, 200, json.ToString(Formatting.None), "application/json; charset=UTF-8");
        }

        private static void Write(HttpListenerResponse res, int status, string text, string contentType = "text/plain; charset=UTF-8")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        // One client connection: its hubs, first query string and the messages waiting for its transport.
        private sealed class Conn
        {
            private readonly List<string> _pending = new List<string>();
            private int _gen, _receivers;
            private bool _closed;
            private DateTime _seen = DateTime.UtcNow;
            public long Cursor;

            public Conn(string id, HubServer server, Type[] hubs, NameValueCollection query)
            {
                Id = id;
                Server = server;
                Hubs = hubs;
                Query = new NameValueCollection(query);
            }

            public string Id { get; }
            public HubServer Server { get; }
            public Type[] Hubs { get; }
            public NameValueCollection Query { get; }

            public TimeSpan Idle
            {
                get { lock (this) return _receivers > 0 ? TimeSpan.Zero : DateTime.UtcNow - _seen; }
            }

            public void Add(string message)
            {
                lock (this)
                {
                    if (_closed) return;
                    _pending.Add(message);
                    Monitor.PulseAll(this);
                }
            }

            // A new receive request replaces the previous one (which ends on its next wake-up).
            public int NewReceiver()
            {
                lock (this)
                {
                    _receivers++;
                    Monitor.PulseAll(this);
                    return ++_gen;
                }
            }

            public void EndReceiver()
            {
                lock (this)
                {
                    _receivers--;
                    _seen = DateTime.UtcNow;
                }
            }

            public bool Receiving(int gen)
            {
                lock (this) return !_closed && _gen == gen;
            }

            public string[] Take(TimeSpan wait, int gen)
            {
                lock (this)
                {
                    if (_pending.Count == 0 && !_closed && _gen == gen) Monitor.Wait(this, wait);
                    if (_pending.Count == 0 || _closed || _gen != gen) return null;
                    var messages = _pending.ToArray();
                    _pending.Clear();
                    return messages;
                }
            }

            public void Close()
            {
                lock (this)
                {
                    _closed = true;
                    Monitor.PulseAll(this);
                }
            }
        }
    }
}
