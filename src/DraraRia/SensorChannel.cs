using System;
using System.IO.Ports;
using FTD2XX_NET;
using Newtonsoft.Json;
using Slf;

namespace DraraRia
{
    /// <summary>
    /// One channel of a sensor. Each command goes out as a CommandResponse packet on the channel's
    /// FTDI connection and succeeds when the reply carries the same command.
    /// </summary>
    public class SensorChannel
    {
        protected static ILogger log = LoggerService.GetLogger();

        protected const uint BAUD_RATE = 115200;

        // Command codes of the channel's own commands.
        const string PING = "png";
        const string SESSION = "ses";
        const string UPDATES = "upd";
        const string CHANNEL_NUMBER = "chn";
        const string MEMORY_16 = "m16";
        const string MEMORY_32 = "m32";
        const string INFO_MEMORY_PROTECT = "imp";
        const string SAFELOAD_WRITE = "slw";
        const string DSP_READ = "dsr";

        private HardwareDevice _connection;

        public int? ChannelNumber { get; set; }
        public string ConnectionDescription { get; set; }
        public bool EchoIsExpected { get; set; }
        public bool SessionIsOpen { get; set; }

        [JsonIgnore]
        public CommandResponse CommandResponse { get; private set; }

        /// <summary>
        /// Setting the connection also points the channel's CommandResponse at it.
        /// </summary>
        public HardwareDevice Connection
        {
            get { return _connection; }
            set
            {
                _connection = value;
                CommandResponse.connection = value;
            }
        }

        public SensorChannel()
        {
            CommandResponse = new CommandResponse(null);
            CommandResponse.CommandInvoked += sendPacket;
        }

        public SensorChannel(int channelNumber, string portString, string description)
            : this(channelNumber, portString, null, description)
        {
        }

        public SensorChannel(int? channelNumber, string portString, string ftdiSerialNumber, string description) : this()
        {
            ChannelNumber = channelNumber;
            Connection = new HardwareDevice(portString, description) { FtdiSerialNumber = ftdiSerialNumber };
            ConnectionDescription = description;
        }

        /// <summary>
        /// The connection is to port "COM" + portNumber. Its PortNumber is set only when that port
        /// can be opened, so callers compare it with the number they asked for.
        /// </summary>
        public SensorChannel(int magNumber, int portNumber, string description)
            : this(magNumber, "COM" + portNumber, null, description)
        {
            try
            {
                using (var port = new SerialPort(Connection.PortString, (int)BAUD_RATE))
                {
                    port.Open();
                }
                Connection.PortNumber = portNumber;
            }
            catch (Exception e)
            {
                log.Info("Cannot open " + Connection.PortString + ": " + e.Message);
            }
        }

        public bool Ping()
        {
            return query(PING, "", null) != null;
        }

        public bool Session(bool state)
        {
            bool success = query(SESSION, state ? "1" : "0", null) != null;
            if (success)
            {
                SessionIsOpen = state;
            }
            return success;
        }

        public bool Updates(bool state)
        {
            return query(UPDATES, state ? "1" : "0", null) != null;
        }

        public bool SetChannelNumberByKey(string uniqueKey, int channelNumber)
        {
            return query(CHANNEL_NUMBER, uniqueKey + "," + channelNumber, null) != null;
        }

        public short? MemValue16(int address)
        {
            short value;
            return short.TryParse(query(MEMORY_16, address.ToString(), null), out value) ? value : (short?)null;
        }

        public bool MemValue16(int address, short value)
        {
            return query(MEMORY_16, address + "," + value, null) != null;
        }

        public int? MemValue32(int address)
        {
            int value;
            return int.TryParse(query(MEMORY_32, address.ToString(), null), out value) ? value : (int?)null;
        }

        public bool MemValue32(int address, int value)
        {
            return query(MEMORY_32, address + "," + value, null) != null;
        }

        /// <summary>
        /// Switches the write protection of the microcontroller's info memory on or off.
        /// </summary>
        public bool MemInfoMemProtect(bool protect)
        {
            return query(INFO_MEMORY_PROTECT, protect ? "1" : "0", null) != null;
        }

        public bool SafeloadWrite(ushort icNumber, uint address, uint value)
        {
            return query(SAFELOAD_WRITE, icNumber + "," + address + "," + value, null) != null;
        }

        public uint? DspDirectRead(ushort icNumber, uint address)
        {
            uint value;
            return uint.TryParse(query(DSP_READ, icNumber + "," + address, null), out value) ? value : (uint?)null;
        }

        protected int? sendCommandForIntResult(string command, int? channel)
        {
            int value;
            return int.TryParse(query(command, "", channel), out value) ? value : (int?)null;
        }

        protected bool sendCommandSetIntValue(string command, int value, int? channel)
        {
            return query(command, value.ToString(), channel) != null;
        }

        protected bool sendCommandSetStringValue(string command, string value, int? channel)
        {
            return query(command, value, channel) != null;
        }

        /// <summary>
        /// Sends one character, outside the packet format, to the device of this channel.
        /// </summary>
        public void SendSingleCharacterCommand(string command)
        {
            uint bytesWritten = 0;
            FTDI ftdi = new FTDI();
            if (ftdi.OpenByDescription(Connection.Description) != FTDI.FT_STATUS.FT_OK)
            {
                throw new SensorCommandException("Cannot open " + Connection.Description);
            }
            ftdi.SetBaudRate(BAUD_RATE);
            ftdi.Write(command.Substring(0, 1), 1, ref bytesWritten);
            ftdi.Close();
        }

        /// <summary>
        /// Sends a command to the given channel, or to this one, and returns the reply's payload,
        /// or null when no reply to that command came back.
        /// </summary>
        private string query(string command, string payload, int? channel)
        {
            try
            {
                CommandResponse.Send(command, payload, (uint)(channel ?? ChannelNumber ?? 0));
                if (CommandResponse.ResponseString != "" && CommandResponse.ParseSuccessful && CommandResponse.CommandString == command)
                {
                    return CommandResponse.PayloadString;
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            log.Info("No reply to " + command + " on channel " + (channel ?? ChannelNumber ?? 0));
            return null;
        }

        private void sendPacket(object sender, CommandEventArgs args)
        {
            CommandResponse.SendCommandFTDI(args.PacketString);
        }
    }
}
