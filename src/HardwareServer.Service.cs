/*
 * Runs the hardware server. StartServer reads a JSON profile, opens the DAQNavi devices, starts
 * the SignalR host and a net.tcp WCF host that uses this object as its service instance, and then
 * starts a background worker thread. WCF clients register for a handle from 1 to 256. Line changes
 * go through InternalSetHardwareLine, which, under this object's lock, updates the device, runs
 * the patch bay on the resulting event and sends the events to clients. The worker loop takes the
 * same lock to clear pulses that have run out and to check that clients are alive, repeating every
 * Latency milliseconds until mbActive turns false, and then it sets mStoppedEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using GaldeLio.Common5;
using Microsoft.Owin.Hosting;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Owin;
using Serilog;

namespace GaldeLio.HardwareServiceCore5
{
    public sealed partial class HardwareServer
    {
        /// <summary>
        /// The constructor publishes the new object as Instance, which the SignalR hub calls
        /// through, so a second HardwareServer would replace the first.
        /// </summary>
        public HardwareServer()
        {
            mClients = new List<ClientConnectionInfo>();
            mBadClients = new List<ClientConnectionInfo>();
            mLogEvents = new List<HardwareServerLogEntry>();
            _Instance = this;
        }

        internal static HardwareServer Instance => _Instance;

        /// <summary>The server log, newest first, at most 200 entries.</summary>
        public List<HardwareServerLogEntry> LogEvents
        {
            get => mLogEvents;
            set => mLogEvents = value;
        }

        private ServiceHost mServiceHost
        {
            get => _mServiceHost;
            set => _mServiceHost = value;
        }

        public event ClientCommunicationErrorEventHandler ClientCommunicationError
        {
            add { ClientCommunicationErrorEvent += value; }
            remove { ClientCommunicationErrorEvent -= value; }
        }

        public event ClientTimedOutEventHandler ClientTimedOut
        {
            add { ClientTimedOutEvent += value; }
            remove { ClientTimedOutEvent -= value; }
        }

        /// <summary>
        /// The WCF counterpart of RegisterHttp: the client's callback channel is kept, and it is
        /// sent every Client event.
        /// </summary>
        public ClientRegistrationResult Register(string RegistrationKey, string YourConnectionReference, string sClientIdKey)
        {
            var ret = new ClientRegistrationResult();
            // An empty connection reference is refused before EnterMethod, so this case writes no
            // trace lines.
            if (string.IsNullOrWhiteSpace(YourConnectionReference))
            {
                ret.Result = HardwareReturnCodeEnum.InvalidParameter;
                return ret;
            }
            ___BRDebug.EnterMethod();
            // CompareMethod.Text ignores letter case, so the key is accepted in any case. StrComp
            // treats a null key as empty text, so it is refused like any other wrong key.
            if (Strings.StrComp(RegistrationKey, "REGISTRATION_KEY_PLACEHOLDER", CompareMethod.Text) != 0)
            {
                ret.Result = HardwareReturnCodeEnum.InvalidRegistrationKey;
            }
            else
            {
                // The lock makes choosing the handle and adding to mClients one step, so two
                // registrations at the same time cannot get the same handle.
                lock (this)
                {
                    // The lowest handle that no WCF or HTTP client holds
                    uint handle = 1;
                    // Example: with handles 1, 2 and 4 held, the loop stops at 3, so a handle
                    // freed by a departed client is given out again.
                    while (handle <= 256 && mClients.Concat(_srClients).Any(c => c.ClientHandle == handle))
                    {
                        handle++;
                    }
                    // Refused when 256 WCF clients are already registered, or when every handle
                    // from 1 to 256 is taken across both kinds of client.
                    if (mClients.Count >= 256 || handle > 256)
                    {
                        ret.Result = HardwareReturnCodeEnum.TooManyClients;
                    }
                    else
                    {
                        // OperationContext.Current exists only while a WCF operation is running,
                        // so Register works only when called through WCF.
                        var callback = OperationContext.Current.GetCallbackChannel<IHardwareCallback>();
                        var clientInfo = new ClientConnectionInfo(ref handle, ref callback, ref sClientIdKey);
                        // Mono gives no remote endpoint on net.tcp: the address is then unspecified
                        OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out object property);
                        var remote = property as RemoteEndpointMessageProperty;
                        // remote.Address has to be an IP literal, because IPAddress.Parse throws
                        // on anything else.
                        clientInfo.IPEndpoint = remote is null ? new IPEndPoint(IPAddress.Any, 0) : new IPEndPoint(IPAddress.Parse(remote.Address), remote.Port);
                        clientInfo.TheirConnectionReference = YourConnectionReference;
                        clientInfo.ConnectTime = DateTime.Now;
                        clientInfo.LastCommunicationTime = clientInfo.ConnectTime;
                        mClients.Add(clientInfo);
                        AddServerLogEntry(ref clientInfo, string.Format("{0}: Registered", YourConnectionReference), HardwareServerLogEntry.StatusEnum.OK);
                        // The handler runs inside the lock, so it must not wait for another thread
                        // that takes this lock.
                        if (ClientRegisteredEvent != null)
                        {
                            IPEndPoint endpoint = clientInfo.IPEndpoint;
                            int clientHandle = (int)handle;
                            string eventText = "";
                            ClientRegisteredEvent(this, new HardwareRequestEventArgs(ref endpoint, ref clientHandle, ref eventText));
                        }
                        ret.ClientHandle = (int)handle;
                        ret.Result = HardwareReturnCodeEnum.OK;
                    }
                }
            }
            string debugText = ret.Result.ToString();
            // The exit trace line carries the result name, for example TooManyClients.
            ___BRDebug.ExitMethod(ref debugText);
            return ret;
        }

        /// <summary>
        /// Loads the profile, opens the DAQ devices, starts the SignalR host and the WCF service
        /// host, and starts the worker loop.
        /// </summary>
        public bool StartServer(string profileName)
        {
            ___BRDebug.EnterMethod();
            string text;
            try
            {
                mProfileName = profileName;
                // TypeNameHandling.Auto lets each device entry's "$type" choose its DeviceBase
                // subclass. A missing or malformed file throws, which reaches the catch below.
                mConfig = JsonConvert.DeserializeObject<HardwareConfiguration>(File.ReadAllText(profileName), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
                mPatchBay = mConfig.PatchBay;
                mTCPPort = mConfig.TcpPort;
                mLatency = mConfig.Latency;
                mServerInfo = new ServerInfo();

                _logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // Serilog rolls the file daily, inserting the date before the extension. {Device}
                // comes from the per-device loggers created just below.
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.File(Path.Combine(_logDir, "HardwareService-.log"), rollingInterval: RollingInterval.Day,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Device} {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
                foreach (var device in mConfig.Devices)
                {
                    // Each device logs with its Description as the Device property.
                    device.Logger = Log.Logger.ForContext("Device", device.Description);
                }

                InitialiseDAQDevices();

                // The + host matches every host name on the SignalR port; MapSignalR adds the hub
                // to the app.
                _WebAppHost = WebApp.Start("http://+:" + HARDCORE_SR_PORT + "/", app => app.MapSignalR());

                // WCF accepts a service object here only when the class's service behavior is
                // single-instance, so every WCF client shares this object and its fields.
                mServiceHost = new ServiceHost(this, new Uri("net.tcp://localhost:" + mTCPPort + "/HardwareServer"));
                // SecurityMode.None turns off transport security and authentication on this
                // endpoint, so the registration key in Register is the only check.
                mServiceHost.AddServiceEndpoint(typeof(IHardwareServer), new NetTcpBinding(SecurityMode.None), "");
                mServiceHost.Open();

                // mbActive and mStoppedEvent have to be set before the thread starts; otherwise
                // WorkerLoop would end at once or fail on a null event.
                mStartTime = DateTime.Now;
                mbActive = true;
                mStoppedEvent = new ManualResetEvent(false);
                // A background thread does not keep the process alive when Main returns.
                new Thread(WorkerLoop) { IsBackground = true, Name = "HardwareServer worker" }.Start();

                text = string.Format("Service started with profile \"{0}\": {1} devices, WCF on TCP port {2}, SignalR on port {3}", profileName, mConfig.Devices.Count, mTCPPort, HARDCORE_SR_PORT);
                ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
                Log.Information(text);
                ___BRDebug.ExitMethod();
                return true;
            }
            catch (Exception ex)
            {
                text = "Error starting server: " + ex.Message;
                ___BRDebug.ExitMethod(ref text);
                return false;
            }
        }

        /// <summary>Ends pulses whose time has passed and drops gone clients, each pass under the lock.</summary>
        private void WorkerLoop()
        {
            while (mbActive)
            {
                lock (this)
                {
                    foreach (var device in mConfig.Devices)
                    {
                        // ToList takes the due lines first, because clearing a line changes the
                        // states being filtered. Example: with Latency 100, a 500 ms pulse is
                        // cleared on the first pass at or after its end, so up to about 100 ms
                        // plus loop time late.
                        foreach (var line in device.Lines.Where(l => l.State == HardwareLineStateEnum.Pulse && l.PulseEnd <= DateAndTime.Now).ToList())
                        {
                            // Client handle -1 marks the worker as the source in the trace line.
                            InternalSetHardwareLine(device.Index, line.DeviceLineIndex, HardwareLineStateEnum.Clear, TimeSpan.Zero, -1);
                        }
                    }
                    CheckClientsAlive();
                }
                // The sleep is outside the lock, so client calls can run between passes.
                Thread.Sleep(mLatency);
            }
            // Set only after the loop has ended, so a waiter knows no further pass will run.
            mStoppedEvent.Set();
        }

        internal HardwareReturnCodeEnum InternalSetHardwareLine(int deviceReference, int lineIndex, HardwareLineStateEnum newState, TimeSpan pulseDuration, int clientHandle)
        {
            // The lock can be entered again on the same thread, so the worker's call, made while
            // it already holds the lock, does not deadlock, and neither do nested calls from the
            // same thread.
            lock (this)
            {
                // Matches on the device's Index property, not its position in the list; if two
                // devices share an index, the first one wins.
                DeviceBase theDevice = mConfig.Devices.Where(d => d.Index == deviceReference).FirstOrDefault();
                if (theDevice is null || theDevice.Availability != AvailabilityEnum.Enabled)
                {
                    return HardwareReturnCodeEnum.DeviceNotAvailable;
                }
                Line theLine = theDevice.Lines.Where(l => l.DeviceLineIndex == lineIndex).FirstOrDefault();
                if (theLine is null)
                {
                    return HardwareReturnCodeEnum.LineNotAvailable;
                }
                string text = string.Format("Client {0} sets line {1} of device {2} to {3}", clientHandle, lineIndex, deviceReference, newState);
                ___BRDebug.Append(ref text, DebugMode.Maximum, DebugIndent.None);
                // PulseEnd is set even when the line is already pulsing, so a repeated Pulse
                // extends the pulse without raising an event.
                if (newState == HardwareLineStateEnum.Pulse)
                {
                    theLine.PulseEnd = DateAndTime.Now.Add(pulseDuration);
                }
                // Set, Pulse and Flash drive the line on, while Clear and Invalid drive it off.
                bool isOn = newState == HardwareLineStateEnum.Set || newState == HardwareLineStateEnum.Pulse || newState == HardwareLineStateEnum.Flash;
                // Events and the patch bay run only on a real change, but a repeated request still
                // returns OK.
                if (theDevice.ChangeLineState(ref theLine, isOn, newState))
                {
                    // The event copies the line's state at this moment.
                    var events = new List<HardwareEvent> { new HardwareEvent(ref theDevice, ref theLine, ref mServerInfo) };
                    DoPatchBay(events);
                    UpdateClients(ref events);
                }
                return HardwareReturnCodeEnum.OK;
            }
        }

        private void UnsetHeartbeatLine(uint clientHandle, int deviceIndex, int lineIndex)
        {
            // checked makes a handle above int.MaxValue throw OverflowException instead of
            // wrapping to a negative number; handles given out by Register are at most 256.
            InternalSetHardwareLine(deviceIndex, lineIndex, HardwareLineStateEnum.Clear, TimeSpan.Zero, checked((int)clientHandle));
        }

        private void ShutdownHttpListener()
        {
            _WebAppHost?.Dispose();
            // Setting the field to null makes a second shutdown do nothing.
            _WebAppHost = null;
        }

        public void Dispose()
        {
            if (!disposedValue)
            {
                // Stops the server only if it is running, and disposedValue makes later calls do
                // nothing.
                if (mbActive)
                {
                    StopServer();
                }
                disposedValue = true;
            }
        }
    }
}
