/*
 * Models output devices and their lines, and drives DAQNavi digital outputs through InstantDoCtrl.
 * DaqNaviDevices.InitialiseDevices opens a controller for each DaqNaviDevice in the configuration,
 * marks the device Enabled or NotPresent, and keeps each opened controller so TerminateDevices can
 * dispose it. DeviceBase.ChangeLineState records a line's new state and then calls the subclass's
 * DriveOutput. For DAQNavi, DriveOutput reads one output port byte, changes a single bit and
 * writes the byte back. Driver errors are traced to the console, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Automation.BDaq;
using GaldeLio.Common5;
using Newtonsoft.Json;
using Serilog;

namespace GaldeLio.HardwareServiceCore5
{
    public enum HardwareLineStateEnum { Invalid, Clear, Set, Pulse, Flash }

    public enum AvailabilityEnum { NotPresent, Enabled }

    public class Line
    {
        public int DeviceLineIndex { get; set; }
        public string Description { get; set; }
        public HardwareLineStateEnum State { get; set; } = HardwareLineStateEnum.Clear;
        public bool IsOn { get; set; }
        public DateTime PulseEnd { get; set; }
    }

    public abstract class DeviceBase
    {
        public int Index { get; set; }
        public string Description { get; set; }
        public List<Line> Lines { get; set; } = new List<Line>();
        /// <summary>
        /// Availability and Logger are set at run time and are neither read from nor written to the
        /// profile JSON.
        /// </summary>
        [JsonIgnore]
        public AvailabilityEnum Availability { get; set; }
        [JsonIgnore]
        public ILogger Logger { get; set; }

        public virtual void Close()
        {
            Availability = AvailabilityEnum.NotPresent;
        }

        /// <summary>
        /// Returns false, changing nothing, when the line already holds that state and on-ness;
        /// this is what ends the patch bay's recursion.
        /// </summary>
        public bool ChangeLineState(ref Line line, bool isOn, HardwareLineStateEnum newState)
        {
            if (line.State == newState && line.IsOn == isOn)
            {
                return false;
            }
            // State and on-ness are stored before DriveOutput runs, so the line keeps its new
            // state even when the hardware write fails.
            line.State = newState;
            line.IsOn = isOn;
            DriveOutput(line);
            return true;
        }

        protected abstract void DriveOutput(Line line);
    }

    public class DaqNaviDevice : DeviceBase
    {
        public int DeviceNumber { get; set; }

        [JsonIgnore]
        internal InstantDoCtrl DoCtrl;

        /// <summary>Line N is bit N % 8 of output port N / 8.</summary>
        protected override void DriveOutput(Line line)
        {
            // A device that was never opened, or has been closed, skips the hardware write, but
            // the line's recorded state has already changed.
            if (DoCtrl == null)
            {
                return;
            }
            int port = line.DeviceLineIndex / 8;
            int mask = 1 << (line.DeviceLineIndex % 8);
            // Reading the port first keeps the other seven bits as they were, so only this line's
            // bit is set or cleared.
            ErrorCode err = DoCtrl.Read(port, out byte data);
            if (err == ErrorCode.Success)
            {
                err = DoCtrl.Write(port, (byte)(line.IsOn ? data | mask : data & ~mask));
            }
            if (err != ErrorCode.Success)
            {
                string text = string.Format("DAQNavi device {0} port {1}: {2}", DeviceNumber, port, err);
                ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
            }
        }

        public override void Close()
        {
            DoCtrl = null;
            base.Close();
        }
    }

    public static class DaqTester
    {
        public static bool IsDaqAvailable()
        {
            try
            {
                // Any exception from creating or disposing a controller counts as DAQ being
                // unavailable.
                new InstantDoCtrl().Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class DaqNaviDevices
    {
        private static readonly List<InstantDoCtrl> _Opened = new List<InstantDoCtrl>();

        public static void InitialiseDevices(ref DeviceBase[] devices)
        {
            // Only DaqNaviDevice entries are opened here; devices of any other type are left
            // untouched.
            foreach (var device in devices.OfType<DaqNaviDevice>())
            {
                var ctrl = new InstantDoCtrl();
                ctrl.SelectedDevice = new DeviceInformation(device.DeviceNumber);
                string text;
                if (ctrl.Initialized)
                {
                    device.DoCtrl = ctrl;
                    device.Availability = AvailabilityEnum.Enabled;
                    // Kept so TerminateDevices can dispose it, because a device's own Close only
                    // drops its reference.
                    _Opened.Add(ctrl);
                    text = string.Format("DAQNavi device {0} opened for \"{1}\"", device.DeviceNumber, device.Description);
                }
                else
                {
                    ctrl.Dispose();
                    device.Availability = AvailabilityEnum.NotPresent;
                    text = string.Format("DAQNavi device {0} for \"{1}\" is not present", device.DeviceNumber, device.Description);
                }
                ___BRDebug.Append(ref text, DebugMode.Normal, DebugIndent.None);
            }
        }

        public static void TerminateDevices()
        {
            foreach (var ctrl in _Opened)
            {
                ctrl.Dispose();
            }
            // Clearing the list means a second call disposes nothing.
            _Opened.Clear();
        }
    }
}
