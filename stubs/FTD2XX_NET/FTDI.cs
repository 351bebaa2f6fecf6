// Stand-in for FTDI's D2XX driver wrapper (FTD2XX_NET), which exists for Windows only. An FTDI chip
// is a USB-serial bridge, so each device is driven through its serial port. The devices are listed
// in the environment variable FTDI_DEVICES as "description|serial number|port" entries separated
// by ';', the port being a tty path such as /dev/ttyUSB0 or a pseudo-terminal.
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// The real FTD2XX_NET FT_STATUS has more values, such as FT_INVALID_HANDLE and
        /// FT_INSUFFICIENT_RESOURCES; this stub returns only these six.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INVALID_PARAMETER,
            FT_OTHER_ERROR
        }

        /// <summary>
        /// The real FT_DEVICE_INFO_NODE also carries Flags, Type, ID, LocId and ftHandle. Here only
        /// Description and SerialNumber exist.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        private SerialPort port;

        private static string[][] devices()
        {
            string list = Environment.GetEnvironmentVariable("FTDI_DEVICES") ?? "";
            return list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(entry => entry.Split('|'))
                       .Where(fields => fields.Length == 3)
                       .ToArray();
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)devices().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var found = devices();
            if (devicelist.Length < found.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < found.Length; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = found[i][0], SerialNumber = found[i][1] };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return open(devices().FirstOrDefault(d => d[0] == description));
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return open(devices().FirstOrDefault(d => d[1] == serialnumber));
        }

        private FT_STATUS open(string[] device)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (port != null && port.IsOpen)
                return FT_STATUS.FT_OTHER_ERROR;
            port = new SerialPort(device[2]) { Encoding = Encoding.GetEncoding(28591) };
            try
            {
                port.Open();
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                port = null;
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = port == null ? "" : port.PortName;
            return port == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            port.Close();
            port = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return configure(() => port.BaudRate = (int)BaudRate);
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return configure(() =>
            {
                port.ReadTimeout = ReadTimeout == 0 ? SerialPort.InfiniteTimeout : (int)ReadTimeout;
                port.WriteTimeout = WriteTimeout == 0 ? SerialPort.InfiniteTimeout : (int)WriteTimeout;
            });
        }

        /// <summary>
        /// The latency timer, USB transfer size and event characters tune the USB bridge; a serial
        /// port has none of them.
        /// </summary>
        public FT_STATUS SetLatency(byte Latency) { return configure(() => { }); }
        public FT_STATUS InTransferSize(uint InTransferSize) { return configure(() => { }); }
        public FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable) { return configure(() => { }); }

        /// <summary>
        /// Bit 1 purges the receive buffer and bit 2 the transmit buffer.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            return configure(() =>
            {
                if ((purgemask & 1) != 0) port.DiscardInBuffer();
                if ((purgemask & 2) != 0) port.DiscardOutBuffer();
            });
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            uint written = 0;
            var status = configure(() =>
            {
                port.Write(dataBuffer.Substring(0, numBytesToWrite));
                written = (uint)numBytesToWrite;
            });
            numBytesWritten = written;
            return status;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            uint available = 0;
            var status = configure(() => available = (uint)port.BytesToRead);
            RxQueue = available;
            return status;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            var buffer = new byte[numBytesToRead];
            int read = 0;
            var status = configure(() =>
            {
                if (numBytesToRead > 0)
                    read = port.Read(buffer, 0, (int)numBytesToRead);
            });
            dataBuffer = port == null ? "" : port.Encoding.GetString(buffer, 0, read);
            numBytesRead = (uint)read;
            return status;
        }

        private FT_STATUS configure(Action action)
        {
            if (port == null)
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
