// Replacement for the server side of Microsoft.AspNet.SignalR 2 (Hub, clients, GlobalHost), written for this project's hubs and stand-ins.
using System.Collections.Specialized;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>A hub: public methods are called by clients by name; a new instance serves each call.</summary>
    public abstract class Hub
    {
        public HubConnectionContext Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, NameValueCollection queryString)
        {
            ConnectionId = connectionId;
            QueryString = queryString ?? new NameValueCollection();
        }

        public string ConnectionId { get; }

        /// <summary>The query string of the current request (the client's own query string is on every request).</summary>
        public NameValueCollection QueryString { get; }
    }

    /// <summary>The clients of one hub; each member is a dynamic proxy: Clients.All.AnyMethod(args).</summary>
    public class HubConnectionContext
    {
        private readonly string _hub;
        private readonly string _caller;

        public HubConnectionContext(string hubName, string callerConnectionId)
        {
            _hub = hubName;
            _caller = callerConnectionId;
        }

        public dynamic All => new ClientProxy(_hub, id => true);

        public dynamic Caller => new ClientProxy(_hub, id => id == _caller);

        public dynamic Others => new ClientProxy(_hub, id => id != _caller);

        public dynamic Client(string connectionId) => new ClientProxy(_hub, id => id == connectionId);
    }

    public class ClientProxy : DynamicObject
    {
        private readonly string _hub;
        private readonly System.Func<string, bool> _to;

        internal ClientProxy(string hub, System.Func<string, bool> to)
        {
            _hub = hub;
            _to = to;
        }

        /// <summary>Sends the invocation method(args) to every connected client of the hub chosen by this proxy.</summary>
        public Task Invoke(string method, params object[] args)
        {
            HubServer.Send(_hub, method, args ?? new object[0], _to);
            return Task.FromResult(0);
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, args);
            return true;
        }
    }

    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new HubContexts();

        private sealed class HubContexts : IConnectionManager
        {
            public IHubContext GetHubContext<T>() where T : Hub => GetHubContext(typeof(T).Name);

            public IHubContext GetHubContext(string hubName) => new Context(hubName);
        }

        private sealed class Context : IHubContext
        {
            public Context(string hubName) { Clients = new HubConnectionContext(hubName, null); }

            public HubConnectionContext Clients { get; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        /// <summary>The clients of hub T, for sending from outside a hub method.</summary>
        IHubContext GetHubContext<T>() where T : Hub;

        IHubContext GetHubContext(string hubName);
    }
}
