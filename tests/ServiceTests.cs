/*
 * Tests of server start, stop and HTTP registration, each running its own Service inside a using
 * block. The first test clears the log folder, stops the server while a client is subscribed, and
 * reads the single log file written. The second counts registration events and checks how handles
 * are assigned.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GaldeLio.HardwareServiceCore5.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsWithDevicesEnabledAndStopsTellingClients()
        {
            string logDir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs");
            // Removing old logs leaves exactly one file for Single to find after this run.
            if (Directory.Exists(logDir)) Directory.Delete(logDir, true);
            using (var service = new Service("HardwareProfile.json"))
            {
                var client = new Client();
                Service.Subscribed("a", client, 1, 2);
                // Stopping must send ServiceTerminating once to the subscribed client. Stopped
                // keeps Dispose from stopping the server again.
                Assert.True(service.Server.StopServer());
                service.Stopped = true;
                Assert.Equal(1, client.Terminated);
            }
            string log = File.ReadAllText(Directory.GetFiles(logDir).Single());
            // Each device in the profile is expected to be logged as closed with the service stop
            // as the reason.
            Assert.Contains("DAQ 1 (Service stopped)", log);
            Assert.Contains("DAQ 2 (Service stopped)", log);
        }

        [Fact]
        public void RegistersHttpClients()
        {
            using (var service = new Service("TestProfile.json"))
            {
                int registered = 0, unregistered = 0;
                service.Server.ClientRegistered += (s, e) => registered++;
                service.Server.ClientUnregistered += (s, e) => unregistered++;
                var a = Service.Connect("a", new Client());
                Assert.Equal(HardwareReturnCodeEnum.InvalidRegistrationKey, a.Register("wrong", "k").Result);
                // An empty connection id is rejected before the key is used, even though the key
                // is valid.
                Assert.Equal(HardwareReturnCodeEnum.InvalidParameter, Service.Connect("", new Client()).Register(Service.Key, "k").Result);
                // Handles are given out in order of registration, starting at 1.
                Assert.Equal(1, a.Register(Service.Key, "k").ClientHandle);
                Assert.Equal(2, Service.Connect("b", new Client()).Register(Service.Key, "k").ClientHandle);
                Assert.Equal(2, registered);
                Assert.Contains(service.Server.LogEvents, e => e.Text == "b: Registered via HTTP");

                // Registering an already registered connection again unregisters it first, raising
                // ClientUnregistered once. It keeps handle 1.
                var again = a.Register(Service.Key, "k");
                Assert.Equal(HardwareReturnCodeEnum.OK, again.Result);
                Assert.Equal(1, again.ClientHandle);
                Assert.Equal(1, unregistered);
                Assert.Contains(service.Server.LogEvents, e => e.Text == "a: Unregistered");
            }
        }
    }
}
