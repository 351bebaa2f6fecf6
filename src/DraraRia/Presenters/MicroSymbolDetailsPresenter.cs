/*
 * Drives the microcontroller symbol view: it lists the firmware's symbol names, shows the address
 * and current value of a chosen symbol, and writes new values to the sensor's memory. A firmware
 * selection refreshes the names from IFirmwareService, which must already hold the validated
 * symbols. A channel selection stores the SensorChannel used for every memory access. Updates
 * start disabled and are enabled by a channel selection, or by a firmware selection while a sensor
 * is connected. UpdateSymbolDetails sets currentMicroSymbol, whose size decides the width of later
 * reads.
 */
using DraraRia.BusinessLogic;
using DraraRia.Common;
using DraraRia.Events;
using DraraRia.Presenters;
using DraraRia.Views;
using Slf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace DraraRia.Presenters
{
    public class MicroSymbolDetailsPresenter
    {
        private readonly IMicroSymbolDetailsView _microSymbolDetailsView;
        private readonly IFirmwareService _firmwareService;
        private readonly ISensorHardwareService _sensorHardwareService;

        private Symbol currentMicroSymbol;
        private SensorChannel _channel;

        /// <summary>
        /// Null when the firmware service holds no symbols.
        /// </summary>
        public string[] SymbolNames;

        public MicroSymbolDetailsPresenter(IMicroSymbolDetailsView microVariableView,
                                           IFirmwareService firmwareService,
                                           ISensorHardwareService  hardwareService)
        {
            _microSymbolDetailsView = microVariableView;
            _firmwareService = firmwareService;
            _sensorHardwareService = hardwareService;

            microVariableView.Presenter = this;

            _microSymbolDetailsView.UpdatesEnabled = false;
            _microSymbolDetailsView.AllowWritesToProtectedMemory = true;

            // Handlers run on the thread that publishes the message.
            EventAggregator.Instance.Subscribe<FirmwareSelectedMessage>(m => OnSelectedFirmwareChanged(m.FirmwarePath));
            EventAggregator.Instance.Subscribe<ChannelSelectedMessage>(m => OnChannelSelected(m.Channel));
        }

        /// <summary>
        /// The firmware path is not used to build the list; the symbols come from the service's
        /// current state.
        /// </summary>
        void OnSelectedFirmwareChanged(string firmwarePath)
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnSelectedFirmwareChanged"));

            try
            {
                // The null-conditional gives a null list when no symbols are loaded, and the view
                // receives that null.
                List<string> symbolNameList = _firmwareService.MicrocontrollerSymbols?.Select(sn => sn.SymbolName).ToList();

                _microSymbolDetailsView.SymbolList = symbolNameList;

                SymbolNames = symbolNameList?.ToArray();

                if (_sensorHardwareService.SensorIsConnected())
                {
                    _microSymbolDetailsView.UpdatesEnabled = true;
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());

                // A failure while filling the list or checking the connection leaves updates
                // disabled.
                _microSymbolDetailsView.UpdatesEnabled = false;
            }

        }

        void OnChannelSelected(SensorChannel channel)
        {
            _channel = channel;

            // Enables updates even when no firmware symbols are loaded.
            _microSymbolDetailsView.UpdatesEnabled = true;
        }

        void UpdateSymbolListView()
        {
            var symbolNames = from symbol in _firmwareService.MicrocontrollerSymbols
                              select symbol.SymbolName;
            _microSymbolDetailsView.SymbolList = symbolNames.ToList();
        }

        public void UpdateSymbolDetails(string symbolName)
        {
            // Single throws when no symbol, or more than one symbol, has this name, so names must
            // be unique in the firmware's list.
            currentMicroSymbol = _firmwareService.MicrocontrollerSymbols.Single(s => s.SymbolName == symbolName);

            int address = getAddressAsInt(currentMicroSymbol);

            Address = address;

            _microSymbolDetailsView.Address = address;

            // Without a selected channel only the address is shown; the value is read once a
            // channel exists.
            if (_channel != null)
            {
                _microSymbolDetailsView.Value = getVariableValue(address);
            }

        }

        public int Address { get; private set; }

        /// <summary>
        /// "0x1A00" is parsed as hex to 6656, and "6656" is parsed as decimal to the same number. A
        /// failed hex parse gives 0; any other text goes to int.Parse, which throws on non-decimal
        /// input, including an uppercase "0X" prefix.
        /// </summary>
        private int getAddressAsInt(Symbol microSymbol)
        {
            int address;

            if (microSymbol.Address.StartsWith("0x"))
            {
                Int32.TryParse(microSymbol.Address.Substring(2), NumberStyles.AllowHexSpecifier, null, out address);
            }
            else
            {
                address = int.Parse(microSymbol.Address);
            }

            return address;
        }

        /// <summary>
        /// Reads 32 bits for a symbol of size 4 and 16 bits for any other, as SetVariableValue
        /// writes them.
        /// </summary>
        public int getVariableValue(int Address)
        {
            int value;

            // Needs currentMicroSymbol and _channel to be set, as UpdateSymbolDetails ensures
            // before calling it; a null reading shows a message and returns 666.
            int? v = (currentMicroSymbol.iSize == 4) ? _channel.MemValue32(Address) : _channel.MemValue16(Address);
            if (v != null)
                value = v.Value;
            else
            {
                MessageBox.Show("Problem getting uC variable value");
                value = 666;
            }

            return value;
        }

        public void SetVariableValue(int address, int value)
        {
            // The value read before the write is kept here, in 16 bits for sizes other than 4 and
            // in 32 bits for size 4, so the view can be restored if the write is refused.
            short? variableValue = 0;
            int? variableValue32 = 0;

            // Finds the symbol whose address text, read as UpdateSymbolDetails reads it, is this
            // address.
            currentMicroSymbol = _firmwareService.MicrocontrollerSymbols.Single(s => getAddressAsInt(s) == address);
 
            // Nothing is read or written while no channel is selected.
            if (_channel != null)
            {
                switch (currentMicroSymbol.iSize)
                {
                    case 2:
                        variableValue = _channel.MemValue16(address);
                        break;
                    case 4:
                        variableValue32 = _channel.MemValue32(address);
                        break;
                    default:
                        variableValue = _channel.MemValue16(address);
                        break;
                }

                //  if writing to protected memory, check flag and enable/disable protect as needed.
                if ((address >= 0x1800) && (address < 0x2000))
                {
                    // Addresses from 0x1800 up to 0x1FFF stay protected unless the view allows
                    // writes. For example, 0x1A00 falls inside and has its protection lifted here,
                    // while 0x2000 is outside and is written directly.
                    if (_microSymbolDetailsView.AllowWritesToProtectedMemory)
                    {
                        _channel.MemInfoMemProtect(false);
                    }
                    else
                    {
                        MessageBox.Show("Writes to protected memory are disabled");
                        // The old value is shown again, where it could be read, and nothing is
                        // written.
                        int? oldValue = (currentMicroSymbol.iSize == 4) ? variableValue32 : variableValue;
                        if (oldValue != null)
                            _microSymbolDetailsView.Value = oldValue.Value;
                        return;
                    }

                }

                // Symbols of size 4 are written as 32 bits and every other size as 16 bits.
                // Convert.ToInt16 throws OverflowException for values outside -32768..32767; the
                // protection is restored all the same.
                try
                {
                    switch (currentMicroSymbol.iSize)
                    {
                        case 2:
                            _channel.MemValue16(address, Convert.ToInt16(value));
                            break;
                        case 4:
                            _channel.MemValue32(address, value);
                            break;
                        default:
                            _channel.MemValue16(address, Convert.ToInt16(value));
                            break;
                    }
                }
                finally
                {
                    // Protection is turned back on for every write in the range, whether the write
                    // succeeded or threw.
                    if ((address >= 0x1800) && (address < 0x2000))
                    {
                        _channel.MemInfoMemProtect(true);
                    }
                }


            }

        }
        protected static readonly ILogger log = LoggerService.GetLogger();


    }




}
