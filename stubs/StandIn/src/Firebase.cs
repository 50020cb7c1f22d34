// Stand-in for the Firebase Realtime Database REST API: an in-memory JSON tree with PUT/PATCH/POST/DELETE/GET
// on <path>.json and server-sent event streams (Accept: text/event-stream).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    class Firebase
    {
        readonly JObject root = new JObject();
        readonly object sync = new object();
        readonly List<Listener> listeners = new List<Listener>();
        int pushCount;

        class Listener
        {
            public string[] Path;
            public Stream Out;
            public BlockingQueue Queue = new BlockingQueue();
        }

        public void Start(string prefix)
        {
            Http.Serve(prefix, "Firebase", Handle);
        }

        static string[] Split(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        JToken Get(string[] path)
        {
            JToken node = root;
            foreach (string key in path)
            {
                // Only JSON objects are walked, so a key that indexes into a stored array gives
                // null here, whereas Firebase addresses array elements by their index used as a
                // key.
                node = (node as JObject)?[key];
                if (node == null) return JValue.CreateNull();
            }
            return node;
        }

        void Set(string[] path, JToken value)
        {
            if (path.Length == 0)
            {
                // A PUT of a value that is not an object at the root leaves the tree empty here,
                // while Firebase stores that value as the new root.
                root.RemoveAll();
                if (value is JObject o) foreach (var p in o.Properties()) root[p.Name] = p.Value.DeepClone();
                return;
            }
            JObject node = root;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(node[path[i]] is JObject child))
                {
                    if (value.Type == JTokenType.Null) return;
                    child = new JObject();
                    node[path[i]] = child;
                }
                node = child;
            }
            if (value.Type == JTokenType.Null) node.Remove(path[path.Length - 1]);
            else node[path[path.Length - 1]] = value.DeepClone();
        }

        void Handle(HttpListenerContext ctx, string body)
        {
            string raw = ctx.Request.Url.AbsolutePath;
            if (raw.EndsWith(".json")) raw = raw.Substring(0, raw.Length - 5);
            string[] path = Split(Uri.UnescapeDataString(raw));
            string method = ctx.Request.HttpMethod;
            // Query parameters such as shallow, print or orderBy are ignored here, unlike the
            // Firebase REST API, which applies them to the reply.
            string overrideMethod = ctx.Request.QueryString["x-http-method-override"] ?? ctx.Request.Headers["X-HTTP-Method-Override"];
            if (method == "POST" && overrideMethod != null) method = overrideMethod.ToUpperInvariant();
            string accept = ctx.Request.Headers["Accept"] ?? "";

            if (method == "GET" && accept.Contains("text/event-stream"))
            {
                Stream(ctx, path);
                return;
            }
            JToken result;
            lock (sync)
            {
                JToken before = Get(new string[0]).DeepClone();
                switch (method)
                {
                    case "GET":
                        result = Get(path).DeepClone();
                        break;
                    case "PUT":
                        result = Parse(body);
                        Set(path, result);
                        Notify(before, path, "put", result);
                        break;
                    case "PATCH":
                        result = Parse(body);
                        if (!(result is JObject patch)) { Http.Reply(ctx, 400, "{\"error\":\"PATCH needs an object\"}"); return; }
                        foreach (var p in patch.Properties()) Set(path.Concat(Split(p.Name)).ToArray(), p.Value);
                        Notify(before, path, "patch", result);
                        break;
                    case "POST":
                        // The generated names have the form '-SI', hex ticks and a counter, not
                        // the form of Firebase's 20-character push IDs.
                        string name = "-SI" + DateTime.UtcNow.Ticks.ToString("x") + Interlocked.Increment(ref pushCount);
                        JToken value = Parse(body);
                        Set(path.Concat(new[] { name }).ToArray(), value);
                        Notify(before, path.Concat(new[] { name }).ToArray(), "put", value);
                        result = new JObject { ["name"] = name };
                        break;
                    case "DELETE":
                        Set(path, JValue.CreateNull());
                        Notify(before, path, "put", JValue.CreateNull());
                        result = JValue.CreateNull();
                        break;
                    default:
                        Http.Reply(ctx, 405, "{\"error\":\"method not allowed\"}");
                        return;
                }
                if (method != "GET")
                    Console.WriteLine("[Firebase] " + method + " /" + string.Join("/", path) + " " + body);
            }
            Http.Reply(ctx, 200, result.ToString(Formatting.None));
        }

        static JToken Parse(string body)
        {
            return string.IsNullOrWhiteSpace(body) ? JValue.CreateNull() : JToken.Parse(body);
        }

        static bool Under(string[] path, string[] prefix)
        {
            return path.Length >= prefix.Length && prefix.Select((k, i) => k == path[i]).All(b => b);
        }

        // Called under lock after a write at `path`; each listener whose subtree changed gets one event.
        void Notify(JToken before, string[] path, string evt, JToken data)
        {
            foreach (Listener l in listeners.ToList())
            {
                JToken old = Sub(before, l.Path), now = Get(l.Path);
                if (JToken.DeepEquals(old, now)) continue;
                JObject msg;
                if (Under(path, l.Path))
                    msg = new JObject { ["path"] = "/" + string.Join("/", path.Skip(l.Path.Length)), ["data"] = data.DeepClone() };
                else if (Under(l.Path, path))
                {
                    evt = "put";
                    msg = new JObject { ["path"] = "/", ["data"] = now.DeepClone() };
                }
                else continue;
                // Only put, patch and keep-alive events are ever written on a stream here;
                // Firebase can also send cancel and auth_revoked events.
                l.Queue.Add("event: " + evt + "\ndata: " + msg.ToString(Formatting.None) + "\n\n");
            }
        }

        static JToken Sub(JToken node, string[] path)
        {
            foreach (string key in path)
            {
                node = (node as JObject)?[key];
                if (node == null) return JValue.CreateNull();
            }
            return node;
        }

        void Stream(HttpListenerContext ctx, string[] path)
        {
            var l = new Listener { Path = path };
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.SendChunked = true;
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            l.Out = ctx.Response.OutputStream;
            lock (sync)
            {
                var first = new JObject { ["path"] = "/", ["data"] = Get(path).DeepClone() };
                l.Queue.Add("event: put\ndata: " + first.ToString(Formatting.None) + "\n\n");
                listeners.Add(l);
            }
            Console.WriteLine("[Firebase] stream opened on /" + string.Join("/", path));
            try
            {
                while (true)
                {
                    string msg = l.Queue.Take(30000) ?? "event: keep-alive\ndata: null\n\n";
                    byte[] bytes = Encoding.UTF8.GetBytes(msg);
                    l.Out.Write(bytes, 0, bytes.Length);
                    l.Out.Flush();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("[Firebase] stream closed on /" + string.Join("/", path));
            }
            finally
            {
                lock (sync) listeners.Remove(l);
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }
    }

    class BlockingQueue
    {
        readonly Queue<string> items = new Queue<string>();

        public void Add(string item)
        {
            lock (items) { items.Enqueue(item); Monitor.PulseAll(items); }
        }

        public string Take(int timeoutMs)
        {
            lock (items)
            {
                if (items.Count == 0) Monitor.Wait(items, timeoutMs);
                return items.Count > 0 ? items.Dequeue() : null;
            }
        }
    }
}
