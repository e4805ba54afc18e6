// Stand-in for FTDI's D2XX driver wrapper (FTD2XX_NET), which no package registry here serves. It
// drives FTDI adapters through their virtual serial port: the adapters present are the serial
// devices named in the environment variable PELREBEX_FTDI_DEVICES, one a line (e.g. /dev/ttyUSB0
// or COM5). A device's name is also its serial number and its COM port.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public enum FT_DATA_BITS { FT_BITS_8 = 8 }

        public enum FT_STOP_BITS { FT_STOP_BITS_1 = StopBits.One }

        public enum FT_PARITY { FT_PARITY_NONE = Parity.None }

        [Flags]
        public enum FT_EVENTS { FT_EVENT_RXCHAR = 1 }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private SerialPort port;
        private FT_EVENTS event_mask;
        private EventWaitHandle event_handle;

        public bool IsOpen
        {
            get { return port != null && port.IsOpen; }
        }

        private static string[] Devices()
        {
            string devices = Environment.GetEnvironmentVariable("PELREBEX_FTDI_DEVICES") ?? "";
            return devices.Split('\n').Select(device => device.Trim()).Where(device => device.Length != 0).ToArray();
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] devices = Devices();
            for (int i = 0; i < Math.Min(devices.Length, devicelist.Length); i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = devices[i] };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (!Devices().Contains(serialnumber))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                port = new SerialPort(serialnumber);
                port.DataReceived += (sender, e) =>
                {
                    if ((event_mask & FT_EVENTS.FT_EVENT_RXCHAR) != 0)
                        event_handle?.Set();
                };
                port.Open();
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                port = null;
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }

        /// <summary>
        /// A serial port has no latency timer, so only the open device is checked.
        /// </summary>
        public FT_STATUS SetLatency(byte latency)
        {
            return Apply(() => { });
        }

        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return Apply(() => port.BaudRate = (int)baudrate);
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS databits, FT_STOP_BITS stopbits, FT_PARITY parity)
        {
            return Apply(() =>
            {
                port.DataBits = (int)databits;
                port.StopBits = (StopBits)stopbits;
                port.Parity = (Parity)parity;
            });
        }

        public FT_STATUS SetEventNotification(FT_EVENTS eventmask, EventWaitHandle eventhandle)
        {
            return Apply(() =>
            {
                event_mask = eventmask;
                event_handle = eventhandle;
            });
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxqueue)
        {
            int available = 0;
            FT_STATUS status = Apply(() => available = port.BytesToRead);
            rxqueue = (uint)available;
            return status;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            int read = 0;
            // SerialPort.Read returns once any bytes are buffered, possibly fewer than asked,
            // whereas the D2XX read waits for the full count until its read timeout.
            FT_STATUS status = Apply(() => read = port.Read(dataBuffer, 0, (int)numBytesToRead));
            numBytesRead = (uint)read;
            return status;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = Apply(() => port.Write(dataBuffer, 0, numBytesToWrite));
            // The count reported here is all or nothing, not the number the driver reports as
            // written.
            numBytesWritten = status == FT_STATUS.FT_OK ? (uint)numBytesToWrite : 0;
            return status;
        }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            comPortName = IsOpen ? port.PortName : "";
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = Apply(() => port.Close());
            port = null;
            return status;
        }

        /// <summary>
        /// Runs a call on the open device: FT_DEVICE_NOT_OPENED without one, FT_IO_ERROR where the
        /// port refuses it.
        /// </summary>
        private FT_STATUS Apply(Action action)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                action();
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }
    }
}
