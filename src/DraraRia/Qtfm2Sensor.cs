using FTD2XX_NET;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Slf;

namespace DraraRia
{
    /// <summary>
    /// Class Qtfm2Sensor
    /// </summary>
    public class Qtfm2Sensor : SensorChannel
    {
        /// <summary>
        /// Starts the bootstrap loader.
        /// </summary>
        /// <param name="pwd">The PWD.</param>
        /// <returns><c>true</c> if started, <c>false</c> otherwise</returns>
        /// <exception cref="SensorCommandException">Failed starting bootstrap loader on LCM sensor.\n" + e.Message</exception>
        public bool StartBootstrapLoader(string pwd )
        {
            bool bStarted = false;
            try
            {
                SendSingleCharacterCommand("b");
                bStarted = true;
            }
            catch (Exception e)
            {
                log.Error( e.ToString() );
                throw new SensorCommandException("Failed starting bootstrap loader on LCM sensor. ",e);
            }
            return bStarted;
        }
        /// <summary>
        /// Starts the bootstrap loader.
        /// </summary>
        /// <param name="commandChar">The command character.</param>
        /// <param name="pwd">The PWD.</param>
        /// <returns><c>true</c> if started, <c>false</c> otherwise</returns>
        public bool StartBootstrapLoader(string commandChar, string pwd, string comPortString )
        {
            bool bStarted = false;
            try
            {
            if (!_SerialPortStartBootstrapLoader(commandChar + pwd + "\r\n", comPortString)) return bStarted;
            System.Threading.Thread.Sleep(200);
            bStarted = true;
            }
            catch (Exception e)
            {
                log.Error( e.ToString() );
                log.Info("Failed starting bootstrap loader on Qtfm2 sensor. {0}", e.Message);
                return bStarted;
            }
            return bStarted;
        }
        /// <summary>
        /// Writes the bootstrap loader start string to the serial port.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns><c>true</c> if written, <c>false</c> otherwise</returns>
        public bool _SerialPortStartBootstrapLoader(string str, string comPortString)
        {
            SerialPort comPort;
            bool bSuccess = false;
            comPort = new SerialPort();
            try
            {
                comPort.PortName = comPortString;
                comPort.BaudRate = 115200;
                comPort.DataBits = 8;
                comPort.StopBits = StopBits.One;
                comPort.Parity = Parity.None;
                comPort.ReadTimeout = 500;
                comPort.WriteTimeout = 500;
                comPort.Open();
                comPort.Write(str);
                System.Threading.Thread.Sleep(200);
                System.Threading.Thread.Sleep(20);
                bSuccess = true;
            }
            catch (Exception e)
            {
                bSuccess = false;
                log.Error( e.ToString() );
                return bSuccess;
            }
            finally
            {
                comPort.Close();
            }
            return bSuccess;
        }
        // Constructors ------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="Qtfm2Sensor"/> class.
        /// </summary>
        /// <param name="magNumber">The mag number.</param>
        /// <param name="portNumber">The port number.</param>
        /// <param name="description">The description.</param>
        public Qtfm2Sensor(int magNumber, int portNumber, string description) : base(magNumber, portNumber, description)
        {
            if (SerialPort.GetPortNames().Any(x => x == "COM" + portNumber.ToString()))
            {
                Connection = new HardwareDevice("COM" + portNumber.ToString(), description);
                Connection.PortNumber = portNumber;
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Qtfm2Sensor"/> class.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        /// <param name="portString">The port string.</param>
        /// <param name="ftdiSerialNumber">The ftdi serial number.</param>
        /// <param name="description">The description.</param>
        public Qtfm2Sensor(int? channelNumber, string portString, string ftdiSerialNumber, string description)
            : base(channelNumber, portString, ftdiSerialNumber, description)
        {
            this.Connection = new HardwareDevice(portString, description);
        }

        /// <summary>
        /// Sends the single character commands.
        /// </summary>
        /// <param name="stringOfCommands">The string of commands.</param>
        /// <param name="msBetweenCommands">The ms between commands.</param>
        /// <returns>Always <c>false</c>.</returns>
        public bool SendSingleCharacterCommands(string stringOfCommands, int msBetweenCommands)
        {
            bool bResult = false;
            uint bytesWritten = 0;
            uint bytesRead = 0;
            uint avaByte = 0;
            string strReadBytes;
            double totalMillisec;
            string result = "";
            FTDI ftDeviceObj = new FTDI();

            if (ftDeviceObj.OpenByDescription(Connection.Description) == FTDI.FT_STATUS.FT_OK)
            {
                ftDeviceObj.SetBaudRate(BAUD_RATE);
                ftDeviceObj.SetTimeouts(2000, 0);
                setupFtdiSerial(ftDeviceObj);

                // Send each command in the array individually with a short delay between each.
                {
                    foreach (char ch in stringOfCommands)
                    {
                        ftDeviceObj.Write(ch.ToString(), 1, ref bytesWritten);
                        DateTime t = DateTime.Now;
                        do
                        {
                            // Used to hold our read data while it is removed from the All comms buffer.
                            FTDI.FT_STATUS ftStatus;
                            uint bytes = 0;
                            ftStatus = ftDeviceObj.GetRxBytesAvailable(ref bytes);
                            avaByte = bytes;
                            ftDeviceObj.Read(out strReadBytes, avaByte, ref bytesRead);
                            if (bytesRead > 0)
                                result += strReadBytes;
                            totalMillisec = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(t.Ticks)).TotalMilliseconds;
                        } while (totalMillisec < msBetweenCommands);
                    }
                }
            }
            ftDeviceObj.Close();
            return bResult;
        }

        /// <summary>
        /// Setups the FTDI serial.
        /// </summary>
        /// <param name="fD">The f d.</param>
        private void setupFtdiSerial(FTDI fD)
        {
            fD.SetBaudRate(BAUD_RATE);
            fD.SetLatency(1);
            fD.InTransferSize(64);
            fD.SetCharacters(10, true, 0, false);
            fD.Purge(3);
        }
    }
}
