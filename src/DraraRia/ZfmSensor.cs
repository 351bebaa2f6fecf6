namespace DraraRia
{
    /// <summary>
    /// A ZFM modulator, handled by TfmSensor, reached through a known port and FTDI device.
    /// </summary>
    public class ZfmSensor : TfmSensor
    {
        public ZfmSensor(int? channelNumber, string portString, string ftdiSerialNumber, string description)
        {
            ChannelNumber = channelNumber;
            Connection = new HardwareDevice(portString, description) { FtdiSerialNumber = ftdiSerialNumber };
            ConnectionDescription = description;
        }
    }
}
