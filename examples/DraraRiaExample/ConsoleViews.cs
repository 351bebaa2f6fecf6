/*
 * Console versions of the four view interfaces that the presenters drive. Each setter a presenter
 * calls either prints what it is given or does nothing, and the views keep the values that
 * Program's Main reads back to take its next step: the selected port, the channel list and the
 * symbol list. The sensor view picks the first ZFM2-category device from a scan. The channel and
 * symbol views keep the lists they receive, so Main can use their first entries. Setters a console
 * cannot show have empty bodies, and every Presenter setter drops the presenter it is given, so no
 * view ever calls back into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraraRia;
using DraraRia.Presenters;
using DraraRia.Views;

namespace DraraRiaExample
{
    /// <summary>
    /// Prints the sensors found and selects the first ZFM2.
    /// </summary>
    class ConsoleSensorHardwareView : ISensorHardwareView
    {
        public string SelectedPortString { get; private set; }
        public string SelectedDescription { get; private set; }
        /// <summary>
        /// The presenter handed in is dropped; this view never calls back into it.
        /// </summary>
        public SensorHardwarePresenter Presenter { set { } }

        public void SetSensors(SensorHardware sh)
        {
            // Every sensor in the scan is printed, not only the ZFM2 ones.
            foreach (HardwareDevice device in sh.Sensors)
                Console.WriteLine("Sensor: " + device.Description + " (" + device.FtdiSerialNumber + ") at " + device.PortString);
            // SensorCategory gives Zfm2 for descriptions containing "ZFM2" or "Z3M", so a Z3M
            // device can be picked as well.
            HardwareDevice zfm2 = sh.Sensors.FirstOrDefault(device => SensorHardware.SensorCategory(device) == eSensorCategory.Zfm2);
            // With no match both properties become null, which Main reports as "No ZFM2 sensor
            // found".
            SelectedPortString = zfm2?.PortString;
            SelectedDescription = zfm2?.Description;
        }
    }

    class ConsoleChannelDetailsView : IChannelDetailsView
    {
        IList<string> channelList;
        string channelNumberString;

        public IList<string> ChannelList
        {
            get { return channelList; }
            set
            {
                // The list is stored before it is printed, and Main parses its first entry as the
                // channel to select.
                channelList = value;
                Console.WriteLine("Channels: " + string.Join(", ", value));
            }
        }

        /// <summary>
        /// A console has no buttons or list to show or hide, so these two calls do nothing.
        /// </summary>
        public void ButtonsEnabled(bool state) { }
        public void ChannelListVisible(bool state) { }
        /// <summary>
        /// These plain properties keep what the presenter writes without printing it.
        /// </summary>
        public int SelectedChannel { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string Description { get; set; }

        public string ChannelNumberString
        {
            get { return channelNumberString; }
            set
            {
                channelNumberString = value;
                Console.WriteLine("Selected channel: " + value);
            }
        }

        public string PingResult { set { } }
        public ChannelDetailsPresenter Presenter { set { } }
        /// <summary>
        /// This is whatever context is current on the calling thread, and that is null in a console
        /// program where none has been installed.
        /// </summary>
        public SynchronizationContext Context { get { return SynchronizationContext.Current; } }
    }

    class ConsoleFirmwareView : IFirmwareView
    {
        string text;

        public void SetViewText(string text)
        {
            // The text is kept so that GetViewText returns the last path set. Before the first
            // call it returns null.
            this.text = text;
            Console.WriteLine("Firmware: " + text);
        }

        public string GetViewText() { return text; }
        public FirmwarePresenter Presenter { set { } }
    }

    /// <summary>
    /// Prints the symbol list, and a symbol's address and value as the presenter shows them.
    /// </summary>
    class ConsoleMicroSymbolDetailsView : IMicroSymbolDetailsView
    {
        IList<string> symbolList;
        int value;

        public IList<string> SymbolList
        {
            get { return symbolList; }
            set
            {
                symbolList = value;
                Console.WriteLine("Symbols: " + string.Join(", ", value));
            }
        }

        /// <summary>
        /// This is always the first entry of the last list set, and it is null for an empty list.
        /// </summary>
        public string SelectedSymbolName { get { return symbolList.FirstOrDefault(); } }
        /// <summary>
        /// The address is write-only and printed in hex padded to four digits, so 17410 prints as
        /// 0x4402.
        /// </summary>
        public int Address { set { Console.WriteLine("Address: 0x" + value.ToString("X4")); } }

        public int Value
        {
            get { return value; }
            set
            {
                // The this qualifier is needed because the setter's implicit value parameter hides
                // the field of the same name.
                this.value = value;
                Console.WriteLine("Value: " + value);
            }
        }

        public bool AllowWritesToProtectedMemory { get; set; }
        /// <summary>
        /// Updates cannot be switched on a console, so the flag is ignored.
        /// </summary>
        public bool UpdatesEnabled { set { } }
        public MicroSymbolDetailsPresenter Presenter { set { } }
    }
}
