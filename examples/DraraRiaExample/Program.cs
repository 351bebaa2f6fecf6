using System;
using System.Linq;
using DraraRia.BusinessLogic;
using DraraRia.Presenters;

namespace DraraRiaExample
{
    /// <summary>
    /// Finds the attached ZFM2 sensor, selects its first channel, validates the MSP430 firmware
    /// named on the command line and reads the value of its first symbol from that channel.
    /// The firmware folder must hold the .out file, the *_linkinfo.xml file and a SymbolTable.xml
    /// newer than it, or FirmwareService reports the fault in a message box. FirmwareService builds
    /// an OpenFileDialog, so under Mono it needs an X display (xvfb-run).
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: DraraRiaExample.exe path/to/firmware.txt");
                return 1;
            }

            var hardwareService = new SensorHardwareService();
            var firmwareService = new FirmwareService();
            var sensorView = new ConsoleSensorHardwareView();
            var channelView = new ConsoleChannelDetailsView();
            var firmwareView = new ConsoleFirmwareView();
            var symbolView = new ConsoleMicroSymbolDetailsView();
            var sensorPresenter = new SensorHardwarePresenter(sensorView, hardwareService);
            var channelPresenter = new ChannelDetailsPresenter(channelView, hardwareService);
            var firmwarePresenter = new FirmwarePresenter(firmwareView, firmwareService);
            var symbolPresenter = new MicroSymbolDetailsPresenter(symbolView, firmwareService, hardwareService);

            // The sensor view hears of the scan's result through ScanForSensorsCompleteMessage.
            sensorPresenter.Scan();
            if (sensorView.SelectedPortString == null)
            {
                Console.WriteLine("No ZFM2 sensor found");
                return 2;
            }

            // Selecting the sensor publishes SensorSelectedMessage, on which the channel presenter
            // lists the sensor's channels; selecting a channel publishes ChannelSelectedMessage.
            sensorPresenter.OnSensorHardwareSelectionChanged(sensorView.SelectedPortString, sensorView.SelectedDescription);
            channelPresenter.OnChannelSelected(int.Parse(channelView.ChannelList.First()));

            // A valid firmware publishes FirmwareSelectedMessage, on which the symbol presenter
            // lists the firmware's symbols.
            if (!firmwarePresenter.OnFirmwareSelected(args[0]))
            {
                Console.WriteLine("Not a valid firmware: " + args[0]);
                return 3;
            }

            symbolPresenter.UpdateSymbolDetails(symbolView.SymbolList.First());
            return 0;
        }
    }
}
