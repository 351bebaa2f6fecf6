/*
 * Builds HardwareDevice records from two sources. One is the FTDI driver, which briefly opens each
 * device by serial number to learn its COM port. The other is the system's list of serial port
 * names. Both sources fill PortNumber through Helpers.NumberFromComPortString. Apart from these
 * two scans, the class only holds the port, description, number, FTDI serial and friendly name as
 * settable properties.
 */
using System.Collections.Generic;
using System.IO.Ports;
using FTD2XX_NET;
using Slf;

namespace DraraRia
{
    /// <summary>
    /// A serial port and the FTDI device behind it, if any.
    /// </summary>
    public class HardwareDevice
    {
        private static ILogger log = LoggerService.GetLogger();

        public string PortString { get; set; }
        public string Description { get; set; }
        public int PortNumber { get; set; }
        public string FtdiSerialNumber { get; set; }
        public string FriendlyName { get; set; }

        public HardwareDevice(string portString, string description)
        {
            PortString = portString;
            Description = description;
        }

        /// <summary>
        /// Lists the FTDI devices with their description, serial number and the port each one
        /// is reached through.
        /// </summary>
        public static List<HardwareDevice> ScanForFtdiDevices()
        {
            var devices = new List<HardwareDevice>();
            FTDI ftdi = new FTDI();
            uint count = 0;
            // A failed count, or a count of zero, returns an empty list rather than raising an
            // error.
            if (ftdi.GetNumberOfDevices(ref count) != FTDI.FT_STATUS.FT_OK || count == 0)
            {
                return devices;
            }

            var nodes = new FTDI.FT_DEVICE_INFO_NODE[count];
            if (ftdi.GetDeviceList(nodes) != FTDI.FT_STATUS.FT_OK)
            {
                return devices;
            }

            foreach (var node in nodes)
            {
                string portString;
                // A device that cannot be opened is logged and left out, so the list can hold
                // fewer entries than count.
                if (ftdi.OpenBySerialNumber(node.SerialNumber) != FTDI.FT_STATUS.FT_OK)
                {
                    log.Info("Cannot open FTDI device " + node.Description + " " + node.SerialNumber);
                    continue;
                }
                // GetCOMPort needs an open device, so it is read between the open and the Close.
                // Because the one FTDI object is reused for every node, it must be closed before
                // the next node is opened.
                ftdi.GetCOMPort(out portString);
                ftdi.Close();

                // The node's description becomes Description, and PortNumber is parsed from the
                // port name.
                devices.Add(new HardwareDevice(portString, node.Description)
                {
                    FtdiSerialNumber = node.SerialNumber,
                    PortNumber = (int)Helpers.NumberFromComPortString(portString)
                });
            }
            return devices;
        }

        /// <summary>
        /// Lists the machine's serial ports, named as the given bus's serial ports.
        /// </summary>
        public static List<HardwareDevice> ScanForSerialDevices(string bus)
        {
            var devices = new List<HardwareDevice>();
            // Only port names are known here, so FtdiSerialNumber stays null.
            foreach (string portName in SerialPort.GetPortNames())
            {
                // Description is empty, and FriendlyName names the bus instead: bus "USB" and port
                // COM3 give "USB Serial Port (COM3)".
                devices.Add(new HardwareDevice(portName, "")
                {
                    FriendlyName = bus + " Serial Port (" + portName + ")",
                    PortNumber = (int)Helpers.NumberFromComPortString(portName)
                });
            }
            return devices;
        }
    }
}
