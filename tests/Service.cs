/*
 * Shared fixtures for the service tests. Service starts a HardwareServer from a profile file in
 * the output folder, stops it on Dispose, and gives helpers that open, register and subscribe hub
 * connections. Client records every callback it receives. Bit reads a DAQ output bit back from the
 * board. Eventually polls a condition for asynchronous effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Microsoft.AspNet.SignalR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeLio.HardwareServiceCore5.Tests
{
    /// <summary>A client of either kind: records what the service sends it.</summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Client : IHardwareCallback
    {
        /// <summary>
        /// Callbacks may arrive concurrently on other threads under ConcurrencyMode.Multiple, so
        /// every access locks this list.
        /// </summary>
        public readonly List<Tuple<string, List<HardwareEvent>>> Calls = new List<Tuple<string, List<HardwareEvent>>>();
        public int Terminated;

        public void HardwareEvents(string clientIdKey, List<HardwareEvent> events)
        {
            lock (Calls) Calls.Add(Tuple.Create(clientIdKey, events));
        }

        public void ServiceTerminating() => Terminated++;

        public List<HardwareEvent> Events
        {
            // Flattens all calls into one list copied under the lock, so callers can enumerate it
            // while new callbacks arrive.
            get { lock (Calls) return Calls.SelectMany(c => c.Item2).ToList(); }
        }
    }

    /// <summary>The service started on a profile as the program starts it, stopped at the end.</summary>
    public class Service : IDisposable
    {
        public const string Key = "REGISTRATION_KEY_PLACEHOLDER";
        public readonly HardwareServer Server = new HardwareServer();
        /// <summary>
        /// Tests that stop the server themselves set this so Dispose does not stop it a second
        /// time.
        /// </summary>
        public bool Stopped;

        public Service(string profile)
        {
            Assert.True(Server.StartServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile)));
        }

        public static HardcoreManager Connect(string connectionId, Client client)
        {
            return StandIn.Connect<HardcoreManager, IHardwareCallback>(connectionId, "127.0.0.1", client);
        }

        /// <summary>A connection registered and subscribed to the devices.</summary>
        public static HardcoreManager Subscribed(string connectionId, Client client, params int[] devices)
        {
            var hub = Connect(connectionId, client);
            // The client id key is the connection id plus "-key"; every step asserts OK so a
            // failed setup fails the test at once.
            Assert.Equal(HardwareReturnCodeEnum.OK, hub.Register(Key, connectionId + "-key").Result);
            foreach (int device in devices)
                Assert.Equal(HardwareReturnCodeEnum.OK, hub.Subscribe(device));
            return hub;
        }

        public ClientConnectionInfo Registered(string connectionId)
        {
            // Finds the first log entry recording this connection's registration and returns the
            // client it carries.
            return Server.LogEvents.First(e => e.Text == connectionId + ": Registered via HTTP").Client;
        }

        public static bool Bit(int deviceNumber, int line)
        {
            var ctrl = new Automation.BDaq.InstantDoCtrl { SelectedDevice = new Automation.BDaq.DeviceInformation(deviceNumber) };
            ctrl.Read(line / 8, out byte data);
            return (data & (1 << (line % 8))) != 0;
        }

        public static bool Eventually(Func<bool> condition)
        {
            // Up to 100 checks 50 ms apart, about five seconds, then one final check whose result
            // is returned.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            if (!Stopped) Server.StopServer();
        }
    }
}
