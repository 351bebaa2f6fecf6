/*
 * Tracks which attached sensor device and channel the application works with.
 * ScanForSensorHardware builds a SensorHardware inventory, selects the first device found, creates
 * the matching Zfm2, Tfm or Zfm object, then publishes a scan-complete message. SetSelectedDevice
 * switches devices by port string, and SetSelectedChannel picks a channel on the Zfm2 sensor and
 * copies its connection onto that channel. FirstRun gates the scan: SelectedDevice triggers it on
 * first use, and a second scan returns null.
 */
using Slf;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DraraRia.BusinessLogic
{
    public class SensorHardwareService : ISensorHardwareService
	{
		#region Fields
		private static ILogger log = LoggerService.GetLogger();
		

		private SensorChannel _selectedChannel;
		private HardwareDevice _selectedDevice;
		private SensorHardware sensorHardware;
		#endregion

		#region Properties
		public Zfm2Sensor Zfm2 { get; private set; }
		public TfmSensor Tfm { get; private set; }
		public ZfmSensor Zfm { get; private set; }
        public List<int> ChannelNumbers { get; set; }
		public List<SensorChannel> Channels { get; set; }
		public SensorChannel SelectedChannel
		{
			get
			{
				return _selectedChannel;
			}
		}
		public int? SelectedChannelNumber { get; set; }
		public int SelectedChannelUniqueId { get; set; }
		#endregion

		#region Ctor
		public SensorHardwareService()
		{
			log.Info(Helpers.GetTraceMessage());
			// FirstRun starts true so that the first call to SelectedDevice or
			// ScanForSensorHardware performs the scan.
			FirstRun = true;
			_selectedDevice = null;
		}
		#endregion

		#region Public Methods
		public SensorHardware SensorHardware { get { return sensorHardware; } }
		public bool SetSelectedDevice(string portString)
		{
			bool result = false;
			try
			{
				// Single throws when no device or more than one device has this port string, or
				// when no scan has filled sensorHardware yet; the catch turns each of these into a
				// false result.
				_selectedDevice = sensorHardware.Sensors.Single(sd => sd.PortString == portString);
				if (_selectedDevice != null)
				{
					// Only the object for this device's category is rebuilt; objects built earlier
					// for devices of other categories stay in place.
					eSensorCategory sensorCategory = SensorHardware.SensorCategory(_selectedDevice);
					if (sensorCategory == eSensorCategory.Zfm2)
					{
						Zfm2 = new Zfm2Sensor(_selectedDevice);
					}
					if (sensorCategory == eSensorCategory.Tfm)
					{
						Tfm = new TfmSensor(999, _selectedDevice.PortNumber, _selectedDevice.Description);
					}
					if (sensorCategory == eSensorCategory.Zfm)
					{
						Zfm = new ZfmSensor(null, _selectedDevice.PortString, _selectedDevice.FtdiSerialNumber, _selectedDevice.Description);
					}
				}
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}
		public HardwareDevice SelectedDevice()
		{
			log.Info(Helpers.GetTraceMessage());
			if (FirstRun)
			{
				ScanForSensorHardware();
			}
			return _selectedDevice;
		}
		public bool FirstRun { get; set; }
		public SensorHardware ScanForSensorHardware()
		{
			log.Info(Helpers.GetTraceMessage());
			if (FirstRun)
			{    
				sensorHardware = new SensorHardware();
				if (sensorHardware.Sensors.Count >= 0)
				{
					// With no devices the selection is cleared and no sensor object is built, but
					// the completion message is still published.
					if (sensorHardware.Sensors.Count == 0)
					{
						_selectedDevice = null;
					}
					else if (sensorHardware.Sensors.Count > 1)
					{
						// more than one sensor is connecte
						_selectedDevice = sensorHardware.Sensors.FirstOrDefault();
						eSensorCategory sensorCategory = SensorHardware.SensorCategory(_selectedDevice);
						if (sensorCategory == eSensorCategory.Zfm2)
						{
							Zfm2 = new Zfm2Sensor(_selectedDevice);
						}
						if (sensorCategory == eSensorCategory.Tfm)
						{
							Tfm = new TfmSensor(999, _selectedDevice.PortNumber, _selectedDevice.Description);
						}
						if (sensorCategory == eSensorCategory.Zfm)
						{
							Zfm = new ZfmSensor(null, _selectedDevice.PortString, _selectedDevice.FtdiSerialNumber, _selectedDevice.Description);
						}
					}
					else
					{
						// just one sensor connected            
						_selectedDevice = sensorHardware.Sensors.FirstOrDefault();
						// SetSelectedDevice builds the Zfm2, Tfm or Zfm object for its category.
						SetSelectedDevice(_selectedDevice.PortString);
					} 
                }
				Events.EventAggregator.Instance.Publish(new Events.ScanForSensorsCompleteMessage(sensorHardware));

				FirstRun = false;
				return sensorHardware;
			}
			else
			{
                // Later scans do not rescan; the inventory from the first scan stays available
                // through the SensorHardware property.
                MessageBox.Show("Removed code below to show the SensorForm.   Returning null.");
                return null;
			}
        }
		public bool SensorIsConnected()
		{
			// Only a Zfm2 sensor counts as connected, so a selected Tfm or Zfm device leaves this
			// false.
			return (Zfm2 != null);
		}
		private SensorChannel selectedChannel()
		{
			return _selectedChannel;
		}
		/// <summary>
		/// When the Zfm2 reports zero channels, the channel is looked up by number in Channels,
		/// where Single throws uncaught if none or several match; otherwise the sensor switches
		/// channel itself. SelectedChannelNumber is updated only in that second branch.
		/// </summary>
		public bool SetSelectedChannel(int channelNumber)
		{
			bool result = false;

            // Zfm2 must already exist from a device selection, otherwise this throws
            // NullReferenceException.
            if (Zfm2.ChannelCount == 0)
            {
                //need to retrieve existing channel created in EnumerateChannels
                _selectedChannel = Channels.Single(ch => ch.ChannelNumber == channelNumber);
                if (_selectedChannel != null)
                {
                    _selectedChannel.Connection = Zfm2.Connection;
                    result = true;
                }
            }
            else
            {
                if (Zfm2.SetCurrentChannelNumber(channelNumber))
                {
                    SelectedChannelNumber = channelNumber;
                    _selectedChannel = Zfm2.CurrentChannel();
                    result = true;
                }
            }
            // A failed selection leaves the selected channel as it was.
            if (!result)
            {
                return result;
            }
            // The channel and its CommandResponse both receive the Zfm2 connection and
            // description.
            _selectedChannel.Connection = Zfm2.Connection;
			_selectedChannel.ConnectionDescription = Zfm2.ConnectionDescription;
            _selectedChannel.CommandResponse.connection = Zfm2.Connection;
            _selectedChannel.CommandResponse.ConnectionDescription = Zfm2.ConnectionDescription;
			return result;
		}


		#endregion
	}
}
