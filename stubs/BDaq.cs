// STAND-IN for the Advantech DAQNavi driver (Automation.BDaq), a device driver that cannot be
// had here: each device number's output ports are bytes held in memory. A negative device
// number is not present.
using System;
using System.Collections.Generic;

namespace Automation.BDaq
{
    public enum ErrorCode { Success, ErrorDeviceNotExist, ErrorParamOutOfRange }

    public class DeviceInformation
    {
        public DeviceInformation(int deviceNumber)
        {
            DeviceNumber = deviceNumber;
        }

        public int DeviceNumber { get; }
    }

    public class InstantDoCtrl : IDisposable
    {
        /// <summary>
        /// Every device number gets eight ports here, whereas a real device has as many ports as
        /// its model provides.
        /// </summary>
        private const int PortCount = 8;
        private static readonly Dictionary<int, byte[]> _Ports = new Dictionary<int, byte[]>();

        public DeviceInformation SelectedDevice { get; set; }

        public bool Initialized => SelectedDevice != null && SelectedDevice.DeviceNumber >= 0;

        public ErrorCode Read(int port, out byte data)
        {
            data = 0;
            ErrorCode err = Check(port);
            if (err == ErrorCode.Success)
            {
                lock (_Ports)
                {
                    data = Ports()[port];
                }
            }
            return err;
        }

        public ErrorCode Write(int port, byte data)
        {
            ErrorCode err = Check(port);
            if (err == ErrorCode.Success)
            {
                lock (_Ports)
                {
                    Ports()[port] = data;
                }
            }
            return err;
        }

        public void Dispose()
        {
            SelectedDevice = null;
        }

        private ErrorCode Check(int port)
        {
            if (!Initialized)
            {
                return ErrorCode.ErrorDeviceNotExist;
            }
            return port < 0 || port >= PortCount ? ErrorCode.ErrorParamOutOfRange : ErrorCode.Success;
        }

        private byte[] Ports()
        {
            if (!_Ports.TryGetValue(SelectedDevice.DeviceNumber, out var ports))
            {
                _Ports[SelectedDevice.DeviceNumber] = ports = new byte[PortCount];
            }
            return ports;
        }
    }
}
