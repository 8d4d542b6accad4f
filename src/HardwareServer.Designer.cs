using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using Automation.BDaq;
using GaldeLio.Common5;
using GaldeLio.Common5.Metrics;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;

namespace GaldeLio.HardwareServiceCore5
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AutomaticSessionShutdown = true, ConcurrencyMode = ConcurrencyMode.Reentrant, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public sealed partial class HardwareServer : IHardwareServer, IDisposable
    {
        List<ClientConnectionInfo> _srClients = new List<ClientConnectionInfo>();
        private const string IMAGE_PLUS_BASE64 = @"data:image/bmp;base64,Qk0yAQAAAAAAADYAAAAoAAAACQAAAAkAAAABABgAAAAAAAAAAADEDgAAxA4AAAAAAAAAAAAAvLu6kZGRkZGRkZGRkZGRkZGRkZGRkZGRvLu6/5GRkePj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj45GRkf+RkZHj4+Pj4+Pj4+NyQinj4+Pj4+Pj4+ORkZH/kZGR7O3t7O3t7O3tckIp7O3t7O3t7O3tkZGR/5GRkfv7+qdjS6djS6djS6djS6djS/v7+pGRkf+RkZH7+/r7+/r7+/pyQin7+/r7+/r7+/qRkZH/kZGR/Pz8/Pz8/Pz8ckIp/Pz8/Pz8/Pz8kZGR/5GRkfz8/Pz8/Pz8/Pz8/Pz8/Pz8/Pz8/JGRkf+8u7qRkZGRkZGRkZGRkZGRkZGRkZGRkZG8u7r/";
        private const string IMAGE_MINUS_BASE64 = @"data:image/bmp;base64,Qk0yAQAAAAAAADYAAAAoAAAACQAAAAkAAAABABgAAAAAAAAAAADEDgAAxA4AAAAAAAAAAAAAvLu6kZGRkZGRkZGRkZGRkZGRkZGRkZGRvLu6/5GRkePj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj45GRkf+RkZHj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+ORkZH/kZGR7O3t7O3t7O3t7O3t7O3t7O3t7O3tkZGR/5GRkezt7adjS6djS6djS6djS6djS+zt7ZGRkf+RkZH7+/r7+/r7+/r7+/r7+/r7+/r7+/qRkZH/kZGR+/v6+/v6+/v6+/v6+/v6+/v6+/v6kZGR/5GRkfv7+vv7+vv7+vv7+vv7+vv7+vv7+pGRkf+8u7qRkZGRkZGRkZGRkZGRkZGRkZGRkZG8u7r/";
        private const string AdminPassword = @"ADMIN_PASSWORD_PLACEHOLDER";
        public const int HARDCORE_SR_PORT = 9180;
        public const float ClientExpiryTimeoutMins = 2.5f;

        #region Web Server

        private IDisposable _WebAppHost;
        private string _ServiceBasePath;
        #endregion

        public ClientRegistrationResult RegisterHttp(string RegistrationKey, string YourConnectionReference, string sClientIdKey, string ipAddress)
        {
            ClientRegistrationResult ret = new ClientRegistrationResult();

            if (string.IsNullOrWhiteSpace(YourConnectionReference))
            {
                ret.Result = HardwareReturnCodeEnum.InvalidParameter;
                return ret;
            }

            DebugMode debugMode = DebugMode.Normal;
            ___BRDebug.EnterMethod2(ref debugMode, "");
            string debugText;

            // Check that registration key corresponds
            if (Strings.StrComp(RegistrationKey, "REGISTRATION_KEY_PLACEHOLDER", CompareMethod.Text) != 0)
            {
                ret.Result = HardwareReturnCodeEnum.InvalidRegistrationKey;
                debugText = ret.Result.ToString();
                ___BRDebug.ExitMethod(ref debugText);
                return ret;
            }

            if (_srClients.Count >= 256)
            {
                ret.Result = HardwareReturnCodeEnum.TooManyClients;
                debugText = ret.Result.ToString();
                ___BRDebug.ExitMethod(ref debugText);
                return ret;
            }

            try
            {
                {
                    UInt32 srClientHandle = 666666U;
                    bool bIdInUse = false;
                    System.Net.IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddress), 0);
                    debugText = "Register request from HTTP " + ep.Address.ToString();
                    ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);

                    // First, ensure there are no duplicate registrations from 
                    // the same IP address with the same connection reference
                    for (int i = _srClients.Count - 1; i >= 0; i -= 1) // Count down!
                    {
                        if (string.Compare(_srClients[i].IPEndpoint.Address.ToString(), ep.Address.ToString(), false) == 0)
                        {
                            if (string.Compare(_srClients[i].TheirConnectionReference, YourConnectionReference, false) == 0)
                            {
                                // Unregister it    
                                UnregisterHttp(_srClients[i].ClientHandle.ToString());
                            }
                        }
                    }

                    // Assign our client handle, based on the lowest unallocated
                    var allocatedHandles = mClients.ToList();
                    allocatedHandles.AddRange(_srClients);
                    var handleList = allocatedHandles.Select(c => c.ClientHandle).OrderBy(x => x);

                    for (int i = 1; i <= 256; i += 1) // Clients are expected to know they can't be 0 but we program defensively too              
                    {
                        bIdInUse = false;
                        if (handleList.Contains((UInt32)i))
                        {
                            bIdInUse = true;
                        }

                        if (!bIdInUse)
                        {
                            srClientHandle = (UInt32)i;
                            break;
                        }
                    }

                    if ((srClientHandle == 666666U))
                    {
                        ret.Result = HardwareReturnCodeEnum.TooManyClients;
                        debugText = "Too many clients";
                        ___BRDebug.ExitMethod(ref debugText);
                        return ret;
                    }

                    debugText = "HTTP Client handle is " + srClientHandle.ToString();
                    ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);
                    debugText = "Registering new HTTP client with handle " + srClientHandle.ToString() + " and ConnectionReference of " + YourConnectionReference;
                    ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);

                    IHardwareCallback callback = null;
                    var clientInfo = new ClientConnectionInfo(ref srClientHandle, ref callback, ref sClientIdKey);
                    clientInfo.IPEndpoint = ep;
                    clientInfo.TheirConnectionReference = YourConnectionReference;
                    _srClients.Add(clientInfo);

                    // Log the event
                    AddServerLogEntry(ref clientInfo, string.Format("{0}: Registered via HTTP", clientInfo.TheirConnectionReference), HardwareServerLogEntry.StatusEnum.OK);

                    // Add a timestamp
                    clientInfo.ConnectTime = DateTime.Now;
                    clientInfo.LastCommunicationTime = clientInfo.ConnectTime;

                    debugText = "HTTP Client is registered with handle " + srClientHandle.ToString();
                    ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);

                    // Tell any consumers about the event
                    if (ClientRegisteredEvent != null)
                    {
                        System.Net.IPEndPoint endpoint = clientInfo.IPEndpoint;
                        int handle = (int)srClientHandle;
                        debugText = "";
                        var args = new HardwareRequestEventArgs(ref endpoint, ref handle, ref debugText);
                        srClientHandle = (UInt32)handle;
                        clientInfo.IPEndpoint = endpoint;
                        ClientRegisteredEvent(this, args);
                    }

                    ret.ClientHandle = (int)srClientHandle;
                    ret.Result = HardwareReturnCodeEnum.OK;
                }
            }
            catch (Exception ex)
            {
                ret.Result = HardwareReturnCodeEnum.CommunicationError;
                debugText = "Error registering HTTP client: " + ex.Message;
                ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);
            }
            ___BRDebug.ExitMethod2(DebugMode.Normal, "");
            return ret;
        }

        public HardwareReturnCodeEnum UnregisterHttp(string clientHandle)
        {
            ___BRDebug.EnterMethod();
            string debugText;
            try
            {
                {
                    bool bFound = false;
                    ClientConnectionInfo foundClient = null;
                    // First, find the client
                    foreach (var pClientConn in _srClients)
                    {
                        if (pClientConn.ClientHandle == Conversions.ToDouble(clientHandle))
                        {
                            foundClient = pClientConn;
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound)
                    {
                        debugText = "Found HTTP client, unregistering";
                        ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);

                        // Remove any subscriptions they may have had
                        // and turn off our device and line change monitoring
                        foundClient.ClearSubscriptions();

                        // If they have a heartbeat line, unset it
                        if (foundClient.HeartbeatLine != null) // Disable it
                        {
                            UnsetHeartbeatLine(foundClient.ClientHandle, foundClient.HeartbeatLine.ServerDeviceIndex, foundClient.HeartbeatLine.DeviceLineIndex);
                        }

                        _srClients.Remove(foundClient);
                    }
                    else
                    {
                        debugText = "Not registered";
                        ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);
                        return HardwareReturnCodeEnum.NotRegistered;
                    }

                    // Update last comms time before logging it
                    foundClient.LastCommunicationTime = DateTime.Now;

                    // Log the event
                    AddServerLogEntry(ref foundClient, string.Format("{0}: Unregistered", foundClient.TheirConnectionReference), HardwareServerLogEntry.StatusEnum.OK);

                    // Tell any consumers about the event
                    if (ClientUnregisteredEvent != null)
                    {
                        System.Net.IPEndPoint endpoint = foundClient.IPEndpoint;
                        int handle = (int)foundClient.ClientHandle;
                        debugText = "";
                        var args = new HardwareRequestEventArgs(ref endpoint, ref handle, ref debugText);
                        foundClient.ClientHandle = (UInt32)handle;
                        foundClient.IPEndpoint = endpoint;
                        ClientUnregisteredEvent(this, args);
                    }
                    return HardwareReturnCodeEnum.OK;
                }
            }
            catch (Exception ex)
            {
                debugText = "Error unregistering: " + ex.Message;
                ___BRDebug.Append(ref debugText, DebugMode.Normal, DebugIndent.None);
                return HardwareReturnCodeEnum.CommunicationError;
            }
        }

        internal HardwareReturnCodeEnum SetHardwareLineHttp(string connectionId, Int32 deviceReference, Int32 lineIndex, HardwareLineStateEnum newState, TimeSpan pulseDuration)
        {
            //
            // Validate our inputs before attempting to set the hardware line
            //

            // Has this client subscribed to this device?
            ClientConnectionInfo pClientConn = _srClients.Where(cl => cl.TheirConnectionReference == connectionId).FirstOrDefault();
            if (pClientConn is null)
            {
                return HardwareReturnCodeEnum.NotSubscribed;
            }

            if (pClientConn.Subscriptions.Where(sub => sub.Item1 == deviceReference).FirstOrDefault() is null)
            {
                return HardwareReturnCodeEnum.NotSubscribed;
            }

            DeviceBase theDevice = mConfig.Devices.Where(d => d.Index == deviceReference).FirstOrDefault();
            if (theDevice is null)
            {
                return HardwareReturnCodeEnum.DeviceNotAvailable;
            }

            if (theDevice.Availability != AvailabilityEnum.Enabled)
            {
                return HardwareReturnCodeEnum.DeviceNotAvailable;
            }

            Line theLine = theDevice.Lines.Where(l => l.DeviceLineIndex == lineIndex).FirstOrDefault();
            if (theLine is null)
            {
                return HardwareReturnCodeEnum.LineNotAvailable;
            }

            // Log it
            AddClientLogEntry(ref pClientConn, string.Format("Changed Line '{0}' on device '{1}' to {2}", theLine.Description, theDevice.Description, newState), HardwareServerLogEntry.StatusEnum.OK);

            return InternalSetHardwareLine(deviceReference, lineIndex, newState, pulseDuration, -1);
        }

        internal HardwareReturnCodeEnum SubscribeHttp(string clientReference, Int32 deviceReference)
        {
            var targetDevice = mConfig.Devices.Where(d => d.Index == deviceReference).FirstOrDefault();
            if (targetDevice is null)
            {
                return HardwareReturnCodeEnum.DeviceNotAvailable;
            }

            if (targetDevice.Availability != AvailabilityEnum.Enabled)
            {
                return HardwareReturnCodeEnum.DeviceNotAvailable;
            }

            var client = _srClients.Where(c => c.TheirConnectionReference == clientReference).FirstOrDefault();
            if (client is null)
            {
                return HardwareReturnCodeEnum.NotRegistered;
            }

            if (client.Subscriptions.Where(x => x.Item1 == deviceReference).FirstOrDefault() != null)
            {
                return HardwareReturnCodeEnum.AlreadySubscribed;
            }

            // Add it to the list
            client.Subscriptions.Add(new Tuple<int, int>(deviceReference, 0));
            return HardwareReturnCodeEnum.OK;
        }

        internal HardwareReturnCodeEnum UnsubscribeHttp(string clientReference, Int32 deviceReference)
        {
            var client = _srClients.Where(c => c.TheirConnectionReference == clientReference).FirstOrDefault();
            if (client is null)
            {
                return HardwareReturnCodeEnum.NotRegistered;
            }

            var subscription = client.Subscriptions.Where(x => x.Item1 == deviceReference).FirstOrDefault();
            if (subscription == null)
            {
                return HardwareReturnCodeEnum.NotSubscribed;
            }

            client.Subscriptions.Remove(subscription);
            return HardwareReturnCodeEnum.OK;
        }

        internal HardwareLineStateEnum GetLineStateHttp(string connectionId, Int32 deviceReference, Int32 lineIndex)
        {
            //
            // Validate our inputs before attempting to get the hardware line state
            //
            // Is the client registered?
            var client = _srClients.Where(c => c.TheirConnectionReference == connectionId).FirstOrDefault();
            if (client is null)
            {
                return HardwareLineStateEnum.Invalid;
            }

            if (client.Subscriptions.Where(sub => sub.Item1 == deviceReference).FirstOrDefault() is null)
            {
                return HardwareLineStateEnum.Invalid;
            }

            DeviceBase theDevice = mConfig.Devices.Where(d => d.Index == deviceReference).FirstOrDefault();
            if (theDevice is null)
            {
                return HardwareLineStateEnum.Invalid;
            }

            Line theLine = theDevice.Lines.Where(l => l.DeviceLineIndex == lineIndex).FirstOrDefault();
            if (theLine is null)
            {
                return HardwareLineStateEnum.Invalid;
            }

            return theLine.State;
        }

        #region Events

        // Storage for our event handlers - the syntax has to be the same as
        // for normally defined events but VB handles all of this for us behind 
        // the scenes.
        //
        private ClientRegisteredEventHandler ClientRegisteredEvent;
        private ClientUnregisteredEventHandler ClientUnregisteredEvent;
        private ClientQueryHardwareEventHandler ClientQueryHardwareEvent;
        private ClientSetHardwareLineEventHandler ClientSetHardwareLineEvent;
        private ClientSubscribeEventHandler ClientSubscribeEvent;
        private ClientUnsubscribeEventHandler ClientUnsubscribeEvent;
        private ClientCommunicationErrorEventHandler ClientCommunicationErrorEvent;
        private ClientTimedOutEventHandler ClientTimedOutEvent;
        private FaultedEventHandler FaultedEvent;
        private ClosedEventHandler ClosedEvent;

        public event ClientRegisteredEventHandler ClientRegistered
        {
            add { ClientRegisteredEvent += value; }
            remove { ClientRegisteredEvent -= value; }
        }

        public event ClientUnregisteredEventHandler ClientUnregistered
        {
            add { ClientUnregisteredEvent += value; }
            remove { ClientUnregisteredEvent -= value; }
        }

        public event ClientQueryHardwareEventHandler ClientQueryHardware
        {
            add { ClientQueryHardwareEvent += value; }
            remove { ClientQueryHardwareEvent -= value; }
        }

        public event ClientSetHardwareLineEventHandler ClientSetHardwareLine
        {
            add { ClientSetHardwareLineEvent += value; }
            remove { ClientSetHardwareLineEvent -= value; }
        }

        public event ClientSubscribeEventHandler ClientSubscribe
        {
            add { ClientSubscribeEvent += value; }
            remove { ClientSubscribeEvent -= value; }
        }
        #endregion

        #region Metrics
        [AccessedThroughProperty("MetricsWatcher")]
        private ObjectWatcher _MetricsWatcher;
        #endregion Metrics

        #region State
        // Interlocked static instance of ourselves to force Singleton behaviour
        static HardwareServer _Instance = null;

        // State of our service
        private DateTime mStartTime;
        private UInt16 mTCPPort = 0;
        private UInt16 mLatency = 0;
        private bool mbActive = false;

        private System.Timers.Timer mUpdateTimer = null;

        [AccessedThroughProperty("mServiceHost")]
        private ServiceHost _mServiceHost;

        // Our configuration details
        private string mProfileName;
        private HardwareConfiguration mConfig;

        // List of our clients
        private List<ClientConnectionInfo> mClients;

        // List of clients to be removed at the end of processing
        // This is to protect us from enumeration issues which may otherwise occur.
        private List<ClientConnectionInfo> mBadClients;

        private ManualResetEvent mStoppedEvent;

        // Whether NI DAQ is enabled
        private bool mDaqEnabled;

        // String representation of computer name to help clients track us down
        private ServerInfo mServerInfo;

        // List of our BMCMU to USB Trigger devices
        private List<DeviceBase> mBMCMUSBPIODevices;

        private List<HardwareServerLogEntry> mLogEvents;


        // Logging
        // <value>Overall log file age, in days, for the product</value>
        private static int _LogFileAgeDays = 0;

        private PatchBay mPatchBay = null;
        private System.Threading.Mutex mMutex;
        private string _logDir;

        private bool disposedValue;
        private bool _FirstRunStatsSent;
        #endregion

    } // Class HardwareServer
} // Namespace
