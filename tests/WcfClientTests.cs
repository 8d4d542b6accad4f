/*
 * Tests for a WCF duplex client on the net.tcp endpoint alongside an HTTP connection "h"
 * subscribed to devices 1 and 2. Changes made through "h" must reach the WCF client's callback.
 * The tests also check handle assignment, the drop of a client whose channel has closed, and
 * notice of the service stopping.
 */
using System;
using System.ServiceModel;
using Xunit;
using static GaldeLio.HardwareServiceCore5.HardwareLineStateEnum;

namespace GaldeLio.HardwareServiceCore5.Tests
{
    public class WcfClientTests : Service
    {
        private readonly Client wcfClient = new Client();
        private readonly IHardwareServer wcf;
        private readonly HardcoreManager http;

        public WcfClientTests() : base("TestProfile.json")
        {
            // The HTTP connection registers first and takes handle 1, so the WCF client expects
            // handle 2.
            http = Subscribed("h", new Client(), 1, 2);
            // The channel's callbacks go to wcfClient; security is off to match the server's
            // binding.
            wcf = new DuplexChannelFactory<IHardwareServer>(new InstanceContext(wcfClient), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://localhost:9182/HardwareServer")).CreateChannel();
        }

        [Fact]
        public void RegistersWithAFreeHandle()
        {
            Assert.Equal(HardwareReturnCodeEnum.InvalidRegistrationKey, wcf.Register("wrong", "w", "wk").Result);
            var result = wcf.Register(Key, "w", "wk");
            Assert.Equal(HardwareReturnCodeEnum.OK, result.Result);
            Assert.Equal(2, result.ClientHandle);
            Assert.Equal(HardwareReturnCodeEnum.OK, wcf.Ping(2));
        }

        [Fact]
        public void GetsEveryEventThroughItsCallback()
        {
            // The WCF client subscribes to nothing yet is expected to receive device 2's change.
            // It gets its own key "wk" and a Client broadcast type.
            wcf.Register(Key, "w", "wk");
            http.SetHardwareLine(2, 0, Set, TimeSpan.Zero);
            Assert.True(Eventually(() => wcfClient.Calls.Count == 1));
            Assert.Equal("wk", wcfClient.Calls[0].Item1);
            Assert.Equal(new object[] { 2, Set, HardwareEvent.BroadcastTypeEnum.Client }, new object[] { wcfClient.Events[0].ServiceDeviceIndex, wcfClient.Events[0].NewState, wcfClient.Events[0].BroadcastType });
        }

        [Fact]
        public void DropsAClientThatHasGone()
        {
            int errors = 0, timedOut = 0;
            Server.ClientCommunicationError += (ref HardwareServer s, HardwareRequestEventArgs e) => errors++;
            Server.ClientTimedOut += (ref HardwareServer s, HardwareRequestEventArgs e) => timedOut++;
            wcf.Register(Key, "w", "wk");
            ((ICommunicationObject)wcf).Abort();
            for (int i = 0; i < 10 && errors == 0; i++)
                http.SetHardwareLine(1, 0, i % 2 == 0 ? Set : Clear, TimeSpan.Zero);
            Assert.Equal(1, errors);
            Assert.True(Eventually(() => timedOut == 1));
            // After the drop, a further change must not raise another communication error.
            http.SetHardwareLine(1, 9, Set, TimeSpan.Zero);
            Assert.Equal(1, errors);
        }

        [Fact]
        public void IsToldOfTheServiceStopping()
        {
            wcf.Register(Key, "w", "wk");
            Assert.True(Server.StopServer());
            Stopped = true;
            Assert.True(Eventually(() => wcfClient.Terminated == 1));
        }
    }
}
