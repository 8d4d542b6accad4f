/*
 * Console entry point: starts a HardwareServer on a profile path and runs until Ctrl+C, then stops
 * it. The exit code is 1 when start fails, 2 when StopServer returns false, and 0 otherwise.
 */
using System;
using System.IO;
using System.Threading;

namespace GaldeLio.HardwareServiceCore5
{
    public static class Program
    {
        /// <summary>Runs the service on the profile named first, else the shipped one, until Ctrl+C.</summary>
        public static int Main(string[] args)
        {
            string profile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareProfile.json");
            var server = new HardwareServer();
            if (!server.StartServer(profile))
            {
                return 1;
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the key press keeps the process alive so StopServer can run.
                e.Cancel = true;
                stop.Set();
            };
            Console.WriteLine("Running; press Ctrl+C to stop.");
            stop.WaitOne();
            return server.StopServer() ? 0 : 2;
        }
    }
}
