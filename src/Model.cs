/*
 * Holds the data the server and its clients exchange: return codes, the patch bay links between
 * lines, the JSON hardware profile, and the event and registration records sent over WCF.
 * ClientConnectionInfo keeps one registered client's handle, callback channel, address, times and
 * subscriptions. HardwareServerLogEntry and HardwareRequestEventArgs carry log lines and event
 * details. The delegates give the signatures of the server's events, and two of them pass the
 * sender by reference.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace GaldeLio.HardwareServiceCore5
{
    public enum HardwareReturnCodeEnum
    {
        /// <summary>
        /// OK is the default value 0, so a ClientRegistrationResult whose Result has not been set
        /// reads as OK.
        /// </summary>
        OK, InvalidParameter, InvalidRegistrationKey, TooManyClients, CommunicationError,
        NotRegistered, NotSubscribed, AlreadySubscribed, DeviceNotAvailable, LineNotAvailable
    }

    public class PatchBay
    {
        public List<PatchBayLink> Links { get; set; } = new List<PatchBayLink>();
    }

    public class PatchBayLink
    {
        public enum DirectionEnum { OneWay, TwoWay, OneWayPulse, OneWayToggle }

        public enum ActivationTypeEnum { Unconstrained, Constrained }

        public DirectionEnum Direction { get; set; }
        public ActivationTypeEnum ActivationType { get; set; }
        public int Device1Reference { get; set; }
        public int Line1Reference { get; set; }
        public int Device2Reference { get; set; }
        public int Line2Reference { get; set; }
        public int ActivationDevice { get; set; }
        public int ActivationLine { get; set; }
    }

    /// <summary>A hardware profile: loaded from JSON, "$type" naming each device's class.</summary>
    public class HardwareConfiguration
    {
        /// <summary>
        /// DeviceBase is abstract, so an entry that names no concrete type cannot be created and
        /// the profile load fails.
        /// </summary>
        public List<DeviceBase> Devices { get; set; } = new List<DeviceBase>();
        public PatchBay PatchBay { get; set; } = new PatchBay();
        /// <summary>
        /// ushort keeps the port within 0 to 65535.
        /// </summary>
        public ushort TcpPort { get; set; }
        /// <summary>The worker loop's period, in milliseconds.</summary>
        public ushort Latency { get; set; }
    }

    public class ServerInfo
    {
        /// <summary>
        /// The machine name is read once, when the ServerInfo is constructed.
        /// </summary>
        public string ComputerName { get; set; } = Environment.MachineName;
    }

    /// <summary>
    /// Only the [DataMember] properties cross WCF, and the data contract serializer does not call
    /// the constructor when a client reads the event.
    /// </summary>
    [DataContract]
    public class HardwareEvent
    {
        public enum BroadcastTypeEnum { Client, Monitoring }

        /// <summary>
        /// The ref parameters are only read from. The event copies their values, so later line
        /// changes do not alter it.
        /// </summary>
        public HardwareEvent(ref DeviceBase device, ref Line line, ref ServerInfo serverInfo)
        {
            ServiceDeviceIndex = device.Index;
            DeviceLineIndex = line.DeviceLineIndex;
            NewState = line.State;
            IsOn = line.IsOn;
            ServerName = serverInfo.ComputerName;
            // Every event built here is a Client broadcast; a Monitoring event has to be set
            // afterwards.
            BroadcastType = BroadcastTypeEnum.Client;
        }

        [DataMember] public int ServiceDeviceIndex { get; set; }
        [DataMember] public int DeviceLineIndex { get; set; }
        [DataMember] public HardwareLineStateEnum NewState { get; set; }
        [DataMember] public bool IsOn { get; set; }
        [DataMember] public string ServerName { get; set; }
        [DataMember] public BroadcastTypeEnum BroadcastType { get; set; }
    }

    [DataContract]
    public class ClientRegistrationResult
    {
        [DataMember] public HardwareReturnCodeEnum Result { get; set; }
        /// <summary>
        /// Stays 0 on every refusal, while handles that are given out start at 1.
        /// </summary>
        [DataMember] public int ClientHandle { get; set; }
    }

    public class ClientConnectionInfo
    {
        public class HeartbeatLineInfo
        {
            public int ServerDeviceIndex { get; set; }
            public int DeviceLineIndex { get; set; }
        }

        /// <summary>
        /// The channel is held in a readonly field, so it is fixed for the client's lifetime, while
        /// the other properties can still change.
        /// </summary>
        private readonly IHardwareCallback _Callback;

        public ClientConnectionInfo(ref uint clientHandle, ref IHardwareCallback callback, ref string clientIdKey)
        {
            ClientHandle = clientHandle;
            _Callback = callback;
            ClientIdKey = clientIdKey;
        }

        public IHardwareCallback Callback()
        {
            return _Callback;
        }

        /// <summary>
        /// Unique across WCF and HTTP clients at the time of registration, and within 1 to 256.
        /// </summary>
        public uint ClientHandle { get; set; }
        public string ClientIdKey { get; set; }
        public IPEndPoint IPEndpoint { get; set; }
        public string TheirConnectionReference { get; set; }
        public DateTime ConnectTime { get; set; }
        public DateTime LastCommunicationTime { get; set; }
        public bool SubscribesToMonitoring { get; set; }
        public HeartbeatLineInfo HeartbeatLine { get; set; }
        /// <summary>Device index first.</summary>
        public List<Tuple<int, int>> Subscriptions { get; set; } = new List<Tuple<int, int>>();
        public List<HardwareServerLogEntry> LogEvents { get; set; } = new List<HardwareServerLogEntry>();

        public void ClearSubscriptions()
        {
            Subscriptions.Clear();
        }
    }

    public class HardwareServerLogEntry
    {
        public enum StatusEnum { OK }

        public HardwareServerLogEntry(string text, StatusEnum status, ClientConnectionInfo client)
        {
            // Local time, taken when the entry is built.
            Timestamp = DateTime.Now;
            Text = text;
            Status = status;
            Client = client;
        }

        public DateTime Timestamp { get; }
        public string Text { get; }
        public StatusEnum Status { get; }
        public ClientConnectionInfo Client { get; }
    }

    public class HardwareRequestEventArgs : EventArgs
    {
        /// <summary>
        /// The values are copied at construction; nothing is written back through the ref
        /// parameters.
        /// </summary>
        public HardwareRequestEventArgs(ref IPEndPoint remoteEndpoint, ref int clientHandle, ref string text)
        {
            RemoteEndpoint = remoteEndpoint;
            ClientHandle = clientHandle;
            Text = text;
        }

        public IPEndPoint RemoteEndpoint { get; }
        public int ClientHandle { get; }
        public string Text { get; }
    }

    public delegate void ClientRegisteredEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientUnregisteredEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientQueryHardwareEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientSetHardwareLineEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientSubscribeEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientUnsubscribeEventHandler(HardwareServer sender, HardwareRequestEventArgs e);
    /// <summary>
    /// These two pass the sender by reference, unlike the other delegates, so a handler can assign
    /// the caller's variable.
    /// </summary>
    public delegate void ClientCommunicationErrorEventHandler(ref HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void ClientTimedOutEventHandler(ref HardwareServer sender, HardwareRequestEventArgs e);
    public delegate void FaultedEventHandler(object sender, EventArgs e);
    public delegate void ClosedEventHandler(object sender, EventArgs e);
}
