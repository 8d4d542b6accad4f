// STAND-IN for the SignalR 2 server (Microsoft.AspNet.SignalR), whose OWIN dependencies are not
// served here. In process, no network: only the members that the service calls, plus
// StandIn.Connect, which takes the transport's part of joining a connection to the hub.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR
{
    public interface IRequest
    {
        IDictionary<string, object> Environment { get; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
        public IRequest Request { get; }
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
        Task Remove(string connectionId, string groupName);
    }

    public abstract class Hub<T> where T : class
    {
        public HubCallerContext Context { get; set; }
        public IGroupManager Groups { get; set; }
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T Group(string groupName, params string[] excludeConnectionIds);
    }

    public interface IHubContext<T>
    {
        IHubConnectionContext<T> Clients { get; }
    }

    public class ConnectionManager
    {
        /// <summary>
        /// THub is ignored, so every hub shares one connection table, whereas SignalR keeps each
        /// hub's connections and groups apart.
        /// </summary>
        public IHubContext<TClient> GetHubContext<THub, TClient>() where TClient : class
        {
            return new HubContext<TClient>();
        }
    }

    public static class GlobalHost
    {
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    /// <summary>The stand-in's connections and groups, and how a client joins them.</summary>
    public static class StandIn
    {
        internal static readonly Dictionary<string, object> Connections = new Dictionary<string, object>();
        internal static readonly Dictionary<string, HashSet<string>> Groups = new Dictionary<string, HashSet<string>>();
        internal static bool Accepting;

        /// <summary>
        /// Makes a hub for the connection, as the transport would for each call, and registers
        /// client to receive what is sent to that connection.
        /// </summary>
        public static THub Connect<THub, TClient>(string connectionId, string remoteIpAddress, TClient client)
            where THub : Hub<TClient>, new() where TClient : class
        {
            lock (Connections)
            {
                if (!Accepting)
                {
                    throw new InvalidOperationException("No running WebApp has mapped SignalR");
                }
                Connections[connectionId] = client;
            }
            var request = new Request();
            request.Environment["server.RemoteIpAddress"] = remoteIpAddress;
            return new THub { Context = new HubCallerContext(request, connectionId), Groups = new GroupManager() };
        }

        internal static void Reset(bool accepting)
        {
            lock (Connections)
            {
                if (accepting)
                {
                    Connections.Clear();
                    Groups.Clear();
                }
                Accepting = accepting;
            }
        }

        private class Request : IRequest
        {
            public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();
        }

        private class GroupManager : IGroupManager
        {
            public Task Add(string connectionId, string groupName)
            {
                lock (Connections)
                {
                    if (!Groups.TryGetValue(groupName, out var members))
                    {
                        Groups[groupName] = members = new HashSet<string>();
                    }
                    members.Add(connectionId);
                }
                // Completes at once, whereas SignalR's group add is asynchronous and may finish
                // later.
                return Task.FromResult(0);
            }

            public Task Remove(string connectionId, string groupName)
            {
                lock (Connections)
                {
                    if (Groups.TryGetValue(groupName, out var members))
                    {
                        members.Remove(connectionId);
                    }
                }
                return Task.FromResult(0);
            }
        }
    }

    internal class HubContext<T> : IHubContext<T>, IHubConnectionContext<T> where T : class
    {
        public IHubConnectionContext<T> Clients => this;

        public T All => Broadcast(StandIn.Connections.Keys);

        public T Group(string groupName, params string[] excludeConnectionIds)
        {
            StandIn.Groups.TryGetValue(groupName, out var members);
            return Broadcast((members ?? new HashSet<string>()).Except(excludeConnectionIds));
        }

        private static T Broadcast(IEnumerable<string> connectionIds)
        {
            lock (StandIn.Connections)
            {
                var targets = connectionIds.Select(id => StandIn.Connections[id]).ToList();
                return (T)new BroadcastProxy(typeof(T), targets).GetTransparentProxy();
            }
        }

        /// <summary>Calls the invoked method on every target in turn.</summary>
        private class BroadcastProxy : RealProxy
        {
            private readonly List<object> _Targets;

            public BroadcastProxy(Type type, List<object> targets) : base(type)
            {
                _Targets = targets;
            }

            /// <summary>
            /// Each target's method runs immediately on the caller's thread, and an exception from
            /// a target reaches the caller, whereas SignalR queues a message for each connection
            /// and returns without running client code.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                foreach (var target in _Targets)
                {
                    call.MethodBase.Invoke(target, call.Args);
                }
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        /// <summary>Maps the SignalR stand-in: connections are taken from now on.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            Microsoft.AspNet.SignalR.StandIn.Reset(true);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    /// <summary>STAND-IN for the OWIN self-host: nothing listens; the app is only built.</summary>
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<global::Owin.IAppBuilder> startup)
        {
            // Nothing binds the URL, so an unusable address or port raises no error here, unlike
            // the OWIN self-host, which throws when it cannot listen.
            Microsoft.AspNet.SignalR.StandIn.Reset(false);
            startup(new AppBuilder());
            return new Host();
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
        }

        /// <summary>Disposing refuses new connections; those made still receive.</summary>
        private class Host : IDisposable
        {
            public void Dispose()
            {
                Microsoft.AspNet.SignalR.StandIn.Reset(false);
            }
        }
    }
}
