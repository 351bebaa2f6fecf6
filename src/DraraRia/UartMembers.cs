using System;
using System.IO.Ports;
using System.Threading;

public static class UartMembers
{
    /// <summary>
    /// One port is shared by every caller of this class; OpenUART closes the earlier one and
    /// replaces it.
    /// </summary>
    static SerialPort _serialPort;
    /// <summary>
    /// @bref Open a UART port 
    /// </summary>
    /// <param name="comPortString"> The com port string to open eg. "COM7"</param>
    /// <param name="ulBaudRate"> Not used; the port is always opened at 115200 baud </param>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool OpenUART(ref string comPortString, UInt32 ulBaudRate)
    {
        bool bResult = false;
        _serialPort?.Close();
        _serialPort = new SerialPort();
        try
        {
            //Confiure the port
            _serialPort.PortName = comPortString;
            // The ulBaudRate argument is ignored; the board is always driven at 115200 8N1 with no
            // handshaking.
            _serialPort.BaudRate = 115200;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
            // DTR and RTS are raised on open, and the one-second sleep that follows gives the
            // board time to be ready before traffic starts.
            _serialPort.DtrEnable = true;
            _serialPort.RtsEnable = true;
            _serialPort.Handshake = Handshake.None;

            //Open the specified serial port
            _serialPort.Open();

            Thread.Sleep(1000);
            bResult = true;

        }
        catch (Exception)
        {
            bResult = false;
            // The exception is rethrown, so this method never returns false; callers get either
            // true or the exception.
            throw;
        }
        return bResult;
    }

    /// <summary>
    /// @brief Close UART port 
    /// </summary>
    /// <returns>Always 0.</returns>
    public static int CloseUART()
    {
        // Throws NullReferenceException if OpenUART was never called.
        _serialPort.Close();
        return 0;
    }

    /// <summary>
    /// Sends the buffer through the UART.
    /// </summary>
    /// <param name="pucData"> Data to be sent </param>
    /// <param name="ucSize"> Number of bytes to be sent </param>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool UARTSendData(ref byte[] pucData, UInt32 ucSize)
    {
        try
        {
            // Any write failure, including a write timeout after 500 ms, is turned into false
            // rather than an exception.
            _serialPort.Write(pucData, 0, (int)ucSize);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///  Receives a response from the IC, Returns bytes transfered in a "Data" buffer
    /// </summary>
    /// <param name="Data"> The data buffer from the IC, may require more bytes than the user wants</param>
    /// <param name="ucSize"> Number of bytes requested back</param>
    /// <param name="msToWait"> Maximum number of milli-seconds to wait for response </param>
    /// <param name="msWaited"> out - milliseconds waited for response  </param>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool UARTReceiveData(ref byte[] Data, UInt32 ucSize, UInt32 msToWait, ref double msWaited)
    {

        bool bResult = false;


        // The method busy-polls BytesToRead until enough bytes arrive or msToWait runs out,
        // keeping one core busy meanwhile.
        int bytes2Read = _serialPort.BytesToRead;
        double msElapsed;
        DateTime startTime = DateTime.Now;


        // Timer just in case the IC never responds
        // Also verify enough bytes are available.  
        do
        {
            bytes2Read = _serialPort.BytesToRead;
            // Elapsed time comes from wall-clock ticks, so a change of system clock during the
            // wait shifts the timeout.
            msElapsed = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
        }
        while (msElapsed < msToWait && bytes2Read < ucSize);
        // msWaited is reported even on timeout, so callers can log slow or missing replies.
        msWaited = msElapsed;

        // Did we get enough bytes?
        if (bytes2Read < ucSize) return bResult;


        // Got enough bytes -read them.
        if (_serialPort.Read(Data, 0, (int)ucSize) == ucSize)
            bResult = true;


        return bResult;
    }

}
