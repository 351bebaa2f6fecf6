/*
 * Declares the two service contracts the application layer works through. One loads and validates
 * firmware and exposes its microcontroller symbols and DSP parameters; the other finds attached
 * sensor hardware and tracks the selected device and channel, and SensorHardwareService implements
 * it.
 */
namespace DraraRia.BusinessLogic
{
	public interface IFirmwareService
	{
		bool IsValid { get; }
		bool HasDspParameters { get; }
		bool FilterPermanentPersistent { get; set; }
        System.Collections.Generic.List<Symbol> MicrocontrollerSymbols { get; }

        System.Collections.Generic.List<SigmaParameter> DspParameters { get;  }
        Msp430Firmware Msp430Firmware { get; }
		string FirmwarePath { get; }
        Msp430Firmware GetNewFirmware();
        string GetFirmwarePath();
		bool ValidateFirmware(string path);
	}
	public interface ISensorHardwareService
	{
        Zfm2Sensor Zfm2 { get; }
		TfmSensor Tfm { get; }
		ZfmSensor Zfm { get; }
		SensorChannel SelectedChannel { get; }
		bool SetSelectedChannel (int channelNumber);
		bool SetSelectedDevice(string portString);


		bool SensorIsConnected();
		System.Collections.Generic.List<SensorChannel> Channels { get; set; }
        bool FirstRun { get; set; }
		SensorHardware SensorHardware { get;  }
		SensorHardware ScanForSensorHardware();
		HardwareDevice SelectedDevice();
	}
}
