/*
 * Declares the WCF contract of the hardware service and its duplex callback, plus a SignalR hub
 * that passes each HTTP client call on to the single HardwareServer instance. WCF clients call
 * Register and Ping on the server object itself and receive events through IHardwareCallback.
 * SignalR clients go through the hub, where the connection id identifies them to the server.
 * Subscribe and Unsubscribe change the connection's SignalR group for the device only when the
 * server answers OK.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using GaldeLio.Common5;
using Microsoft.AspNet.SignalR;

namespace GaldeLio.HardwareServiceCore5
{
    /// <summary>What the service sends its clients: WCF callbacks, and SignalR client calls.</summary>
    public interface IHardwareCallback
    {
        /// <summary>
        /// One-way, so the server does not wait for the client to handle the events before going
        /// on.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void HardwareEvents(string clientIdKey, List<HardwareEvent> events);

        [OperationContract(IsOneWay = true)]
        void ServiceTerminating();
    }

    [ServiceContract(CallbackContract = typeof(IHardwareCallback))]
    public interface IHardwareServer
    {
        [OperationContract]
        ClientRegistrationResult Register(string RegistrationKey, string YourConnectionReference, string sClientIdKey);

        [OperationContract]
        HardwareReturnCodeEnum Ping(uint ClientHandle);
    }

    /// <summary>
    /// The SignalR hub of the "HTTP" clients: each call is handed on to the server, the
    /// connection id standing as the client's connection reference.
    /// </summary>
    public class HardcoreManager : Hub<IHardwareCallback>
    {
        public ClientRegistrationResult Register(string registrationKey, string clientIdKey)
        {
            // The remote address is read from the OWIN request environment; Convert.ToString turns
            // a null value into an empty string.
            string ipAddress = Convert.ToString(Context.Request.Environment["server.RemoteIpAddress"]);
            return HardwareServer.Instance.RegisterHttp(registrationKey, Context.ConnectionId, clientIdKey, ipAddress);
        }

        public HardwareReturnCodeEnum Unregister(string clientHandle)
        {
            return HardwareServer.Instance.UnregisterHttp(clientHandle);
        }

        public HardwareReturnCodeEnum Subscribe(int deviceReference)
        {
            var result = HardwareServer.Instance.SubscribeHttp(Context.ConnectionId, deviceReference);
            if (result == HardwareReturnCodeEnum.OK)
            {
                // The group name is the device reference as invariant text, so device 12 uses
                // group "12" in every culture. Wait blocks the hub call until the join has
                // completed.
                Groups.Add(Context.ConnectionId, ModGeneral.ToInvariantString(deviceReference)).Wait();
            }
            return result;
        }

        public HardwareReturnCodeEnum Unsubscribe(int deviceReference)
        {
            var result = HardwareServer.Instance.UnsubscribeHttp(Context.ConnectionId, deviceReference);
            if (result == HardwareReturnCodeEnum.OK)
            {
                // The group is left only after the server has dropped the subscription, so a
                // refused unsubscribe keeps the connection in the group.
                Groups.Remove(Context.ConnectionId, ModGeneral.ToInvariantString(deviceReference)).Wait();
            }
            return result;
        }

        public HardwareReturnCodeEnum SetHardwareLine(int deviceReference, int lineIndex, HardwareLineStateEnum newState, TimeSpan pulseDuration)
        {
            return HardwareServer.Instance.SetHardwareLineHttp(Context.ConnectionId, deviceReference, lineIndex, newState, pulseDuration);
        }

        public HardwareLineStateEnum GetLineState(int deviceReference, int lineIndex)
        {
            return HardwareServer.Instance.GetLineStateHttp(Context.ConnectionId, deviceReference, lineIndex);
        }

        /// <summary>
        /// Unlike the other hub methods, Ping identifies the client by its handle rather than by
        /// the connection id, and uses the same server method as WCF clients.
        /// </summary>
        public HardwareReturnCodeEnum Ping(uint clientHandle)
        {
            return HardwareServer.Instance.Ping(clientHandle);
        }
    }
}
