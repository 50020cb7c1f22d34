// Replacement for the Firebase Realtime Database client (FirebaseDatabase.net), written for this project's callers: FirebaseClient, Child, AsObservable over the REST event stream.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Firebase.Database.Query;
using Firebase.Database.Streaming;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseClient
    {
        /// <summary>
        /// Only the base URL is taken here; the library's constructor also accepts an options
        /// object, such as an auth token factory, so no request from this stub carries
        /// authentication.
        /// </summary>
        public FirebaseClient(string baseUrl)
        {
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        public string BaseUrl { get; }

        public ChildQuery Child(string resourceName)
        {
            return new ChildQuery(BaseUrl + resourceName.Trim('/') + "/");
        }
    }
}

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        internal ChildQuery(string url) { Url = url; }

        /// <summary>The location's address, ending in "/".</summary>
        public string Url { get; }

        public ChildQuery Child(string pathSegment)
        {
            return new ChildQuery(Url + pathSegment.Trim('/') + "/");
        }

        /// <summary>Streams the children of this location: one event per child key that is set, changed or deleted.</summary>
        public IObservable<FirebaseEvent<T>> AsObservable<T>()
        {
            return new EventStream<T>(Url + ".json");
        }
    }
}

namespace Firebase.Database.Streaming
{
    public enum FirebaseEventType
    {
        InsertOrUpdate,
        Delete
    }

    public class FirebaseEvent<T>
    {
        public FirebaseEvent(string key, T obj, FirebaseEventType eventType)
        {
            Key = key;
            Object = obj;
            EventType = eventType;
        }

        public string Key { get; }
        public T Object { get; }
        public FirebaseEventType EventType { get; }
    }

    // GET <url> with Accept: text/event-stream; "put"/"patch" events carry {"path","data"}; reconnects when the stream drops.
    internal sealed class EventStream<T> : IObservable<FirebaseEvent<T>>
    {
        private readonly string _url;

        public EventStream(string url) { _url = url; }

        public IDisposable Subscribe(IObserver<FirebaseEvent<T>> observer)
        {
            var subscription = new Subscription(_url, observer);
            new Thread(subscription.Run) { IsBackground = true, Name = "Firebase " + _url }.Start();
            return subscription;
        }

        private sealed class Subscription : IDisposable
        {
            private readonly string _url;
            private readonly IObserver<FirebaseEvent<T>> _observer;
            private volatile bool _disposed;
            private volatile HttpWebRequest _request;
            private JToken _tree = new JObject();

            public Subscription(string url, IObserver<FirebaseEvent<T>> observer)
            {
                _url = url;
                _observer = observer;
            }

            public void Dispose()
            {
                _disposed = true;
                _request?.Abort();
            }

            public void Run()
            {
                while (!_disposed)
                {
                    try { Read(); }
                    catch (Exception e) { System.Diagnostics.Trace.TraceWarning("Firebase stream " + _url + ": " + e.Message); }
                    if (!_disposed) Thread.Sleep(2000);
                }
            }

            private void Read()
            {
                var request = WebRequest.CreateHttp(_url);
                request.Accept = "text/event-stream";
                request.AllowAutoRedirect = true;
                request.ReadWriteTimeout = Timeout.Infinite;
                _request = request;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string name = null, line;
                    while (!_disposed && (line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("event:")) name = line.Substring(6).Trim();
                        else if (line.StartsWith("data:") && (name == "put" || name == "patch")) Apply(name, JObject.Parse(line.Substring(5)));
                        else if (line.StartsWith("data:") && (name == "cancel" || name == "auth_revoked")) return;
                    }
                }
            }

            private void Apply(string name, JObject message)
            {
                var path = ((string)message["path"] ?? "/").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var data = message["data"];
                var before = (_tree as JObject)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];
                if (name == "patch" && data is JObject fields)
                    foreach (var field in fields.Properties()) _tree = Set(_tree, path.Concat(new[] { field.Name }).ToArray(), field.Value);
                else _tree = Set(_tree, path, data);
                var keys = path.Length > 0 ? new[] { path[0] }
                    : before.Union((data as JObject)?.Properties().Select(p => p.Name) ?? new string[0]).ToArray();
                foreach (var key in keys)
                {
                    var child = (_tree as JObject)?[key];
                    var deleted = child == null || child.Type == JTokenType.Null;
                    try { _observer.OnNext(new FirebaseEvent<T>(key, deleted ? default(T) : Convert(child), deleted ? FirebaseEventType.Delete : FirebaseEventType.InsertOrUpdate)); }
                    catch (Exception e) { System.Diagnostics.Trace.TraceWarning("Firebase observer: " + e.Message); }
                }
            }

            private static T Convert(JToken value)
            {
                try { return value.ToObject<T>(); }
                catch (Exception) { return default(T); }
            }

            private static JToken Set(JToken tree, string[] path, JToken value)
            {
                if (path.Length == 0) return value == null || value.Type == JTokenType.Null ? new JObject() : value.DeepClone();
                var node = tree as JObject ?? new JObject();
                var root = node;
                foreach (var segment in path.Take(path.Length - 1))
                {
                    if (!(node[segment] is JObject next)) node[segment] = next = new JObject();
                    node = next;
                }
                if (value == null || value.Type == JTokenType.Null) node.Remove(path.Last());
                else node[path.Last()] = value.DeepClone();
                return root;
            }
        }
    }
}
