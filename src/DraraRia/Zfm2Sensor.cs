using FTD2XX_NET;
using Newtonsoft.Json;
using Slf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Net.Sockets;

namespace DraraRia
{
    /// <summary>
    /// Class Zfm2Sensor
    /// </summary>
    public class Zfm2Sensor
    {
        /// <summary>
        /// The log
        /// </summary>
        static ILogger log = LoggerService.GetLogger();

        /// <summary>
        /// The highest channel number
        /// </summary>
        [JsonProperty]
        private const int _maxChannelNumber = 128;

        // Constructors ------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="Zfm2Sensor"/> class.
        /// </summary>
        public Zfm2Sensor()
        {
            log.Info(Helpers.GetTraceMessage());
            SensorHardware hi = new SensorHardware();
            _availableZfm2Sensors = new List<HardwareDevice>();
            ScanForZfm2Sensors();
            _currentChannelNumber = null;
            if (_availableZfm2Sensors.Count == 0)
            {
                IsPresent = false;
                IsConnected = false;
                log.Info("No sensor attached or error finding sensor hardware");
                return;
            }

            // For now, connect to the first found 
            this.Connection = this._availableZfm2Sensors[0];
            ConnectionDescription = this.Connection.Description;
            log.Info($"Zfm2 Sensor {Connection.Description} connected at {Connection.PortString}");
            IsPresent = true;
        }

        public Zfm2Sensor(HardwareDevice hd)
        {
            log.Info("Zfm2Sensor constructor with known SensorHardware input parameter");
            _availableZfm2Sensors = new List<HardwareDevice>();
            _availableZfm2Sensors.Add(hd);
            _currentChannelNumber = null;
            if (_availableZfm2Sensors.Count == 0)
            {
                IsPresent = false;
                IsConnected = false;
                var msg = "Error finding sensor hardware";
                log.Info(msg);
                throw new Zfm2SensorDeviceException(msg);
            }

            // For now, connect to the first found 
            this.Connection = this._availableZfm2Sensors[0];
            ConnectionDescription = this.Connection.Description;
            log.Info($"Zfm2 Sensor {Connection.Description} connected at {Connection.PortString}");
            IsPresent = true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is present.
        /// </summary>
        /// <value><c>true</c> if this instance is present; otherwise, <c>false</c>.</value>
        [JsonProperty]
        public bool IsPresent { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool IsConnected { get; private set; }
        /// <summary>
        /// The connection description
        /// </summary>
        [JsonProperty]
        public string ConnectionDescription;
        /// <summary>
        /// The connection
        /// </summary>
        [JsonProperty]
        public HardwareDevice Connection;

        /// <summary>
        /// Serializes the attributes of this class.
        /// </summary>
        /// <returns>System.String.</returns>
        public string Serialize()
        {
            try
            {
                log.Info("Serializing");
                return (JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }));
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Deserializes the specified json string.
        /// </summary>
        /// <param name="jsonString">The json string.</param>
        /// <returns>Zfm2Sensor.</returns>
        public static Zfm2Sensor Deserialize(string jsonString)
        {
            log.Info ("Deserializing");
            try
            {
                return (JsonConvert.DeserializeObject<Zfm2Sensor>(jsonString,
                                                new JsonSerializerSettings
                                                {
                                                    TypeNameHandling = TypeNameHandling.Auto,
                                                }));
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Sets the the channel number with given unique key for a sensor.
        /// </summary>
        /// <param name="uniqueKey">The unique key.</param>
        /// <param name="channelNumber">The channel number.</param>
        /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
        public bool SetChannelNumber(string uniqueKey, int channelNumber)
        {
            return new SensorChannel() 
                { ChannelNumber = 0, Connection = this.Connection, ConnectionDescription = this.ConnectionDescription } .SetChannelNumberByKey(uniqueKey, channelNumber);
        }
        /// <summary>
        /// The channel list
        /// </summary>
        [JsonProperty]
        NavigationList<SensorChannel> _channelList = new NavigationList<SensorChannel>();
        /// <summary>
        /// Enumerates the channels.
        /// </summary>
        public void EnumerateChannels()
        {
                _channelList = new NavigationList<SensorChannel>();
                log.Info("Opening: " + Connection.PortString + " " + Connection.FriendlyName + " " + Connection.FtdiSerialNumber + " " + Connection.Description);
                log.Info($"Enumerating Zfm2 Sensor channels connected to {Connection.Description} at {Connection.PortString}");
                try
                {
                    this.CloseSession(0);
                    for (int ch = 1; ch <= _maxChannelNumber; ++ch)
                    {
                        SensorChannel sensorChannelTemp = new SensorChannel(ch, Connection.PortString, Connection.Description);
                        if (sensorChannelTemp.Ping())
                        {
                            _channelList.Add(sensorChannelTemp);
                        }
                    }
                    if (_channelList.Count == 0)
                    {
                        throw new Zfm2SensorDeviceException("No channels detected for sensor at " + Connection.PortString);
                    }
                    foreach (SensorChannel sc in _channelList)
                    {
                        sc.EchoIsExpected = false;
                        sc.SessionIsOpen = false;
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.ToString());
                    throw new Zfm2SensorDeviceException("Enumeration of channels failed", e);
                }
        }

        /// <summary>
        /// Gets a value indicating whether [session is open].
        /// </summary>
        /// <value><c>true</c> if [session is open]; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool SessionIsOpen { get; private set; }
        /// <summary>
        /// Gets or sets the channel count.
        /// </summary>
        /// <value>The channel count.</value>
        public int ChannelCount { get { return _channelList.Count; } }

        /// <summary>
        /// Gets or sets the current channel number.
        /// </summary>
        /// <value>The current channel number.</value>
        private int? _currentChannelNumber { get; set; }

        // Channel Navigation Functions --------------
        /// <summary>
        /// Firsts the channel.
        /// </summary>
        /// <returns>SensorChannel.</returns>
        public SensorChannel FirstChannel()
        {
            return _channelList.First;
        }
        /// <summary>
        /// Lasts the channel.
        /// </summary>
        /// <returns>SensorChannel.</returns>
        public SensorChannel LastChannel()
        {
            return _channelList.Last;
        }
        /// <summary>
        /// Currents the channel.
        /// </summary>
        /// <returns>SensorChannel.</returns>
        public SensorChannel CurrentChannel()
        {
            return _channelList.Current;
        }
        /// <summary>
        /// Nexts the channel.
        /// </summary>
        /// <returns>SensorChannel.</returns>
        public SensorChannel NextChannel()
        {
            return _channelList.MoveNext;
        }
        /// <summary>
        /// Previouses the channel.
        /// </summary>
        /// <returns>SensorChannel.</returns>
        public SensorChannel PreviousChannel()
        {
            return _channelList.MovePrevious;
        }
        /// <summary>
        /// Determines whether [is last channel].
        /// </summary>
        /// <returns><c>true</c> if [is last channel]; otherwise, <c>false</c>.</returns>
        public bool IsLastChannel()
        {
            return ((_channelList.Count - 1) == _channelList.CurrentIndex);
        }
        /// <summary>
        /// Channels the index restart.
        /// </summary>
        public void ChannelIndexRestart()
        {
            _channelList.CurrentIndex = 0;
        }
        /// <summary>
        /// Adds the channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        public void AddChannel(SensorChannel channel)
        {
            _channelList.Add(channel);
            log.Info("Added to channel list:  " + channel.ChannelNumber);
        }
        /// <summary>
        /// Clears the channels.
        /// </summary>
        public void ClearChannels()
        {
            _channelList = new NavigationList<SensorChannel>();
        }
        /// <summary>
        /// Gets the channel list.
        /// </summary>
        /// <returns>List&lt;SensorChannel&gt;.</returns>
        public List<SensorChannel> GetChannelList()
        {
            List<SensorChannel> list = new List<SensorChannel>();
            this.ChannelIndexRestart();
            for (int i = 0; i < this.ChannelCount; i++)
            {
                SensorChannel current = this.CurrentChannel();
                list.Add(current);
                NextChannel();
            }
            return list;
        }
        /// <summary>
        /// Sets the current channel number.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        /// <returns><c>true</c> if the channel was found, <c>false</c> otherwise.</returns>
        public bool SetCurrentChannelNumber(int channelNumber)
        {
            bool success = false;
            if ((channelNumber >= 0) && (channelNumber <= _maxChannelNumber))
            {
                for (int i = 0; i < _channelList.Count; i++)
                {
                    if (_channelList[i].ChannelNumber == channelNumber)
                    {
                        _channelList.CurrentIndex = i;
                        log.Info("Current channel set to " + _channelList[i].ChannelNumber.ToString());
                        success = true;
                        break;
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Opens the session.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        /// <exception cref="Zfm2SensorDeviceException">
        /// Channel is already in session
        /// or
        /// Failed to open session with channel  + channelNumber + \".\"
        /// </exception>
        public bool OpenSession(int channelNumber)
        {
            bool success = false;
            try
            {
                if (_currentChannelNumber != null)
                {
                    throw new Zfm2SensorDeviceException("Channel is already in session");
                }
                SensorChannel tempSensor = new SensorChannel(channelNumber, Connection.PortString, Connection.Description);
                tempSensor.ConnectionDescription = ConnectionDescription;
                success = tempSensor.Session(true);
                if (success)
                {
                    SensorChannelInSession = tempSensor;
                    _currentChannelNumber = channelNumber; // There may be a conflict
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw new Zfm2SensorDeviceException("Failed to open session with channel " + channelNumber + ".");
            }
            return success;
        }
        [JsonIgnore]
        public SensorChannel SensorChannelInSession;
        /// <summary>
        /// Closes the session.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
        /// <exception cref="Zfm2SensorDeviceException">
        /// Cannot close (no session open)
        /// or
        /// Failed to open session with channel  + _currentChannelNumber + \".\"
        /// </exception>
        public bool CloseSession(int channelNumber)
        {
            bool success = false;
            try
            {
                if (_currentChannelNumber == null && channelNumber != 0)
                {
                    throw new Zfm2SensorDeviceException("Cannot close (no session open)");
                }
                SensorChannel tempSensor = new SensorChannel(channelNumber, Connection.PortString, Connection.Description) ;
                tempSensor.ConnectionDescription = ConnectionDescription;
                success = tempSensor.Session(false);

                if (success)
                {
                    SensorChannelInSession = null;
                    _currentChannelNumber = null; // There may be a conflict
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw new Zfm2SensorDeviceException("Failed to open session with channel " + _currentChannelNumber + ".");
            }
            return success;
        }
        /// <summary>
        /// Requests measurement and communication status updates.
        /// </summary>
        /// <param name="state">if set to <c>true</c> [state].</param>
        /// <param name="_channel">The channel.</param>
        /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
        public bool Updates(bool state, int? _channel)
        {
            bool success = false;
            try
            {
                int ch;
                if (_channel == null) ch = 0;
                else ch = (int)_channel;
                success = new SensorChannel(ch, Connection.PortString, Connection.Description ) 
                    { ConnectionDescription = ConnectionDescription }.Updates(state);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw new Zfm2SensorDeviceException("Command failed", e);
            }
            return success;
        }
        /// <summary>
        /// The available Zfm2Sensors
        /// </summary>
        List<HardwareDevice> _availableZfm2Sensors = new List<HardwareDevice>();

        /// <summary>
        /// Scans for Zfm 2 sensors.
        /// </summary>
        void ScanForZfm2Sensors()
        {
            log.Info(Helpers.GetTraceMessage());
            // This function identifies what com ports currently belong to a ZFM2 device

            // The basic strategy is to use the windows function to make a list of the 
            //	comports on the devices that claim they are ZFM2,
            // then access the ones in that list using FTDI class library and get the 
            //  serial numbers from the ftdi device list.


            // Get the list of ports which are ZFM2.
            List<HardwareDevice> usbDeviceProperties = new List<HardwareDevice>();
            usbDeviceProperties = HardwareDevice.ScanForSerialDevices("USB");

            // Combine them with descriptions from FTD devices if a ZFM2 description is included
            // This means we have a serial port and we know if it is an ZFM2 sensor
            List<HardwareDevice> ftdiDeviceList = new List<HardwareDevice>();
            ftdiDeviceList = HardwareDevice.ScanForFtdiDevices();
            try
                {
                    foreach (HardwareDevice usb in usbDeviceProperties)
                    {
                        HardwareDevice ftdi = (ftdiDeviceList.FirstOrDefault(x => ((x.PortString == usb.PortString) &&
                            (x.Description.Contains("ZFM2") || (x.Description.Contains("Z3M"))))));
                        if (ftdi != null)
                        {
                            usb.Description = ftdi.Description;
                            usb.FtdiSerialNumber = ftdi.FtdiSerialNumber;
                            _availableZfm2Sensors.Add(usb);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error( e.ToString() );
                    throw new Zfm2SensorDeviceException("Error accessing device...", e);
                }
            log.Info($"Sensor hardware query found {_availableZfm2Sensors.Count} ZFM2 sensors out of {usbDeviceProperties.Count} USB serial devices.");
        }


    }
}
