/*
 * Integration tests for HTTP hub connections, each built with Connect or Subscribed against a
 * server started on TestProfile.json. Each test drives a HardcoreManager through subscribe, line
 * changes, unregister, ping and registration calls. It then checks the return codes, the events
 * recorded by its Client, the DAQ output bits read back through Bit, and the per-client and server
 * log lists.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace GaldeLio.HardwareServiceCore5.Tests
{
    public class HttpClientTests : Service
    {
        public HttpClientTests() : base("TestProfile.json") { }

        [Fact]
        public void SubscribersAloneGetTheirDevicesEvents()
        {
            // Two clients on different devices: events from device 1 must reach only the
            // connection subscribed to it.
            Client ca = new Client(), cb = new Client();
            var a = Subscribed("a", ca, 1);
            var b = Subscribed("b", cb, 2);
            // Subscribing twice to the same device is refused, and so are 99 and 3, which the test
            // expects the profile not to offer.
            Assert.Equal(HardwareReturnCodeEnum.AlreadySubscribed, a.Subscribe(1));
            Assert.Equal(HardwareReturnCodeEnum.DeviceNotAvailable, a.Subscribe(99));
            Assert.Equal(HardwareReturnCodeEnum.DeviceNotAvailable, a.Subscribe(3));
            // Connection "c" never called Register, so even a valid device is refused as
            // NotRegistered.
            Assert.Equal(HardwareReturnCodeEnum.NotRegistered, Connect("c", new Client()).Subscribe(1));
            Assert.Equal(HardwareReturnCodeEnum.NotSubscribed, a.Unsubscribe(2));

            a.SetHardwareLine(1, 0, HardwareLineStateEnum.Set, TimeSpan.Zero);
            Assert.Single(ca.Events);
            Assert.Empty(cb.Events);

            // After a hands device 1 over to b, b's Clear event goes to cb alone; ca keeps its
            // single earlier event.
            Assert.Equal(HardwareReturnCodeEnum.OK, a.Unsubscribe(1));
            Assert.Equal(HardwareReturnCodeEnum.OK, b.Subscribe(1));
            b.SetHardwareLine(1, 0, HardwareLineStateEnum.Clear, TimeSpan.Zero);
            Assert.Single(ca.Events);
            Assert.Single(cb.Events);
        }

        [Fact]
        public void SetsAndClearsALine()
        {
            var client = new Client();
            var a = Subscribed("a", client, 1);
            Assert.Equal(HardwareReturnCodeEnum.OK, a.SetHardwareLine(1, 9, HardwareLineStateEnum.Set, TimeSpan.Zero));
            Assert.Equal(HardwareLineStateEnum.Set, a.GetLineState(1, 9));
            Assert.True(Bit(10, 9));
            // Single on both levels checks that one change produced exactly one callback holding
            // exactly one event.
            var ev = client.Calls.Single().Item2.Single();
            Assert.Equal(new object[] { 1, 9, HardwareLineStateEnum.Set, true }, new object[] { ev.ServiceDeviceIndex, ev.DeviceLineIndex, ev.NewState, ev.IsOn });
            // The log text names the line and device as the profile calls them, here 'B' and
            // 'Panel', not by index.
            Assert.Contains(Registered("a").LogEvents, e => e.Text == "Changed Line 'B' on device 'Panel' to Set");

            // Setting a line to the state it already has sends no callback, so the call count
            // stays at one.
            a.SetHardwareLine(1, 9, HardwareLineStateEnum.Set, TimeSpan.Zero);
            Assert.Single(client.Calls);

            Assert.Equal(HardwareReturnCodeEnum.OK, a.SetHardwareLine(1, 9, HardwareLineStateEnum.Clear, TimeSpan.Zero));
            Assert.Equal(HardwareLineStateEnum.Clear, a.GetLineState(1, 9));
            Assert.False(Bit(10, 9));
            ev = client.Calls.Last().Item2.Single();
            Assert.Equal(new object[] { 2, HardwareLineStateEnum.Clear, false }, new object[] { client.Calls.Count, ev.NewState, ev.IsOn });

            Assert.Equal(HardwareReturnCodeEnum.NotSubscribed, a.SetHardwareLine(2, 0, HardwareLineStateEnum.Set, TimeSpan.Zero));
            Assert.Equal(HardwareReturnCodeEnum.LineNotAvailable, a.SetHardwareLine(1, 42, HardwareLineStateEnum.Set, TimeSpan.Zero));
        }

        [Fact]
        public void PulseEndsAfterItsDuration()
        {
            var client = new Client();
            var a = Subscribed("a", client, 1);
            // A 300 ms pulse reads as Pulse and drives the bit high until it ends.
            a.SetHardwareLine(1, 0, HardwareLineStateEnum.Pulse, TimeSpan.FromMilliseconds(300));
            Assert.Equal(HardwareLineStateEnum.Pulse, a.GetLineState(1, 0));
            Assert.True(Bit(10, 0));
            // Eventually polls for up to about five seconds, so the pulse must fall back to Clear
            // well within that.
            Assert.True(Eventually(() => a.GetLineState(1, 0) == HardwareLineStateEnum.Clear));
            Assert.False(Bit(10, 0));
            Assert.Equal(HardwareLineStateEnum.Clear, client.Events.Last().NewState);
        }

        [Fact]
        public void LineStateIsInvalidOutsideSubscriptions()
        {
            var a = Subscribed("a", new Client(), 1);
            Assert.Equal(HardwareLineStateEnum.Clear, a.GetLineState(1, 0));
            // Invalid is returned rather than an error code for an unregistered connection, an
            // unsubscribed device, or an unknown line.
            Assert.Equal(HardwareLineStateEnum.Invalid, Connect("c", new Client()).GetLineState(1, 0));
            Assert.Equal(HardwareLineStateEnum.Invalid, a.GetLineState(2, 0));
            Assert.Equal(HardwareLineStateEnum.Invalid, a.GetLineState(1, 42));
        }

        [Fact]
        public void UnregistersAClient()
        {
            int unregistered = 0;
            // The handler counts ClientUnregistered raises, so a second Unregister must not raise
            // it again.
            Server.ClientUnregistered += (s, e) => unregistered++;
            var a = Subscribed("a", new Client(), 1);
            Assert.Equal(HardwareReturnCodeEnum.OK, a.Unregister("1"));
            Assert.Equal(HardwareReturnCodeEnum.NotRegistered, a.Unregister("1"));
            // Registered reads the ClientConnectionInfo kept in the server log, which shows the
            // subscriptions dropped.
            Assert.Empty(Registered("a").Subscriptions);
            Assert.Equal(HardwareLineStateEnum.Invalid, a.GetLineState(1, 0));
            Assert.Equal(1, unregistered);
            Assert.Contains(Server.LogEvents, e => e.Text == "a: Unregistered");
        }

        [Fact]
        public void PingRefreshesTheClient()
        {
            var a = Subscribed("a", new Client());
            var before = Registered("a").LastCommunicationTime;
            // The 20 ms sleep gives LastCommunicationTime room to advance before the ping.
            Thread.Sleep(20);
            Assert.Equal(HardwareReturnCodeEnum.OK, a.Ping(1));
            Assert.True(Registered("a").LastCommunicationTime > before);
            // The test expects OK even for a handle that was never issued.
            Assert.Equal(HardwareReturnCodeEnum.OK, a.Ping(99));
        }

        [Fact]
        public void LogsKeepTheNewest200Entries()
        {
            var a = Subscribed("a", new Client(), 1);
            // 201 alternating changes, i = 0 to 200, push the client log past its 200-entry cap.
            // The last change (i = 200) is a Set, and the test expects it at index 0, so the
            // newest entry comes first.
            for (int i = 0; i <= 200; i++)
                a.SetHardwareLine(1, 0, i % 2 == 0 ? HardwareLineStateEnum.Set : HardwareLineStateEnum.Clear, TimeSpan.Zero);
            var log = Registered("a").LogEvents;
            Assert.Equal(200, log.Count);
            Assert.Equal("Changed Line 'A' on device 'Panel' to Set", log[0].Text);
            // Each re-registration logs at least an unregister and a register, so 100 of them fill
            // the server log to its cap. The latest registration is expected at index 0.
            for (int i = 0; i < 100; i++)
                a.Register(Key, "k");
            Assert.Equal(200, Server.LogEvents.Count);
            Assert.Equal("a: Registered via HTTP", Server.LogEvents[0].Text);
        }
    }
}
