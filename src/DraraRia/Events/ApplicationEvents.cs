/*
 * Message types passed through EventAggregator, which delivers each one to the subscribers
 * registered for its exact class. Data is set once in the constructor and is read-only after that;
 * FirmwareRequestMessage and ResponseReceivedMessage carry no data and only signal.
 */
namespace DraraRia.Events
{
    public class AppStateChangeMessage : IApplicationEvent
    {
        public AppStateChangeMessage(AppState state)
        {
            this.State = state;
        }

        public AppState State { get; private set; }
    }

    /// <summary>
    /// Received by MicroSymbolDetailsPresenter, which keeps the channel for its memory reads and
    /// writes.
    /// </summary>
    public class ChannelSelectedMessage : IApplicationEvent
    {
        public ChannelSelectedMessage(SensorChannel sensorChannel)
        {
            this.Channel = sensorChannel;
        }

        public SensorChannel Channel { get; private set; }
    }

    public class FirmwareRequestMessage : IApplicationEvent
    {
        public FirmwareRequestMessage()
        {
        }

    }

    /// <summary>
    /// MicroSymbolDetailsPresenter reacts to this by reading symbols from the firmware service, not
    /// from this path, so the service should have validated the firmware before the message is
    /// published.
    /// </summary>
    public class FirmwareSelectedMessage : IApplicationEvent
    {
        public FirmwareSelectedMessage(string firmwarePath)
        {
            this.FirmwarePath = firmwarePath;
        }

        public string FirmwarePath { get; private set; }
    }

    public class MicroSymbolSelectedMessage : IApplicationEvent
    {
        public string SymbolName { get; private set; }

        public MicroSymbolSelectedMessage(string symbolName)
        {
            this.SymbolName = symbolName;
        }
    }

    public class ResponseReceivedMessage : IApplicationEvent
    {
        public ResponseReceivedMessage()
        {
        }
    }

    /// <summary>
    /// SensorHardwarePresenter passes the carried hardware to its view when it lists at least one
    /// sensor.
    /// </summary>
    public class ScanForSensorsCompleteMessage : IApplicationEvent
    {
        public ScanForSensorsCompleteMessage(SensorHardware sh)
        {
            this.SensorHardware = sh;
        }

        public SensorHardware SensorHardware { get; private set; }
    }

    /// <summary>
    /// SensorHardwarePresenter publishes this only with a non-null device.
    /// </summary>
    public class SensorSelectedMessage : IApplicationEvent
    {
        public SensorSelectedMessage( HardwareDevice hdev)
        {
            this.SelectedHardwareDevice = hdev;
        }

        public HardwareDevice SelectedHardwareDevice { get; private set; }
    }
}
