using System;
using Slf;

/// <summary>
/// The host sends requests and the EVM sends back responses. 
/// </summary>
public static class TM4C123PacketHandler
{
    const int COMMAND_PING = 0x20;
    const int COMMAND_DOWNLOAD = 0x21;
    const int COMMAND_RUN = 0x22;
    const int COMMAND_GET_STATUS = 0x23;
    const int COMMAND_SEND_DATA = 0x24;
    const int COMMAND_RESET = 0x25;
    const int COMMAND_RET_SUCCESS = 0x40;
    const int COMMAND_RET_UNKNOWN_CMD = 0x41;
    const int COMMAND_RET_INVALID_CMD = 0x42;
    const int COMMAND_RET_INVALID_ADDR = 0x43;
    const int COMMAND_RET_FLASH_FAIL = 0x44;
    /// <summary>
    /// ACK and NAK are single bare bytes sent outside the length/checksum framing.
    /// </summary>
    const int COMMAND_ACK = 0xCC;
    const int COMMAND_NAK = 0x33;
    


    /// <summary>
    ///  @brief Calculates an 8bit checksum by adding all the bytes
    /// </summary>
    /// <param name="pucData"> Array of bytes on which the checksum is calculated </param>
    /// <param name="ucSize"> Number of bytes in the array </param>
    /// <returns>The computed checksum value.</returns>
    public static byte CheckSum(byte[] pucData, UInt32 ucSize)
    {
        // The loop counter is signed while ucSize is unsigned, so the comparison is done as long
        // and a size above the array length throws IndexOutOfRange.
        Int32 lLineCounter;
        byte bytCheckSum;


        // The sum wraps modulo 256 through the byte cast, e.g. 0xF0 + 0x20 gives 0x10; an empty or
        // zero-size input returns 0.
        bytCheckSum = 0;

        //
        // Perform the checksum by iterating through each byte.
        //
        for (lLineCounter = 0; lLineCounter < ucSize; lLineCounter++)
        {
            //
            // Add the bytes.
            //
            bytCheckSum = (byte)(bytCheckSum + pucData[lLineCounter]);
        }

        //
        // Return the computed checksum value.
        //
        return (bytCheckSum);
    }

    /// <summary>
    ///  @brief Sending ACK command to EVM 
    /// </summary>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool AckPacket()
    {
        byte[] Data = new byte[1];

        Data[0] = COMMAND_ACK;
        return (UartMembers.UARTSendData(ref Data, 1));
    }

    /// <summary>
    /// @brief Sending NAK command to EVM 
    /// </summary>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool NakPacket()
    {
        byte[] Data = new byte[1];

        Data[0] = COMMAND_NAK;
        return (UartMembers.UARTSendData(ref Data, 1));
    }
    /// <summary>
    /// @brief Get packet from EVM through UART.
    /// </summary>
    /// <param name="Data"> Return received data </param>
    /// <param name="size"> Return number of bytes received </param>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool GetPacket(ref byte[] Data, ref uint size)
    {
        byte ucChkSum = 0;
        byte ucSize = 0;
        byte[] Buffer = new byte[256];
        double msGet = 0;
        double msTotal = 0;

        // Zero bytes are skipped as idle filler before a length byte; each read may wait up to 200
        // ms, so a stream of zeros keeps this loop running.
        do
        {
            // Receive the first byte i.e Length
            if (!UartMembers.UARTReceiveData(ref Buffer, 1, 200, ref msGet)) return false;

            // Length field
            ucSize = Buffer[0];
            msTotal += msGet;
        }
        while (ucSize == 0);

        // Receive the second byte i.e Checksum
        if (!UartMembers.UARTReceiveData(ref Buffer, 1, 200, ref msGet)) return false;

        // Checksum field
        ucChkSum = Buffer[0];
        msTotal += msGet;

        // Remove 2 bytes for Length and Checksum
        size = (byte)(ucSize - 2);

        // Data must already hold at least size bytes, since the receive call reads into it and
        // does not resize it.
        if (!UartMembers.UARTReceiveData(ref Data, size, 200, ref msGet))
        {
            size = 0;
            return false;
        }
        msTotal += msGet;

        // Only the payload read's wait is checked here, not the msTotal across all three reads.
        if (msGet > 100)
        {
            log.Debug("GetPacket(): " + msGet + "\t ms to get the response packet.");
        }

        // Validate the Checksum
        if (CheckSum(Data, size) != ucChkSum)
        {
            size = 0;
            NakPacket();
            return false;
        }

        return (AckPacket());
    }
    /// <summary>
    /// @brief Send packet to EVM through UART.
    /// </summary>
    /// <param name="Data"> Data to transmit. </param>
    /// <param name="ucSize"> Number of bytes to transmit </param>
    /// <param name="ackExpected"> Specify this to be true if an ACK is expected from the EVM </param>
    /// <param name="msWaited"> Milliseconds waited for the ACK </param>
    /// <returns>true if successful, otherwise return false.</returns>
    public static bool SendPacket(ref byte[] Data, UInt32 ucSize, bool ackExpected, ref double msWaited)
    {
        byte ucChksum = 0;
        byte ucResult = 0;
        byte[] Buffer = new byte[1];

        // Calculate the Checksum
        ucChksum = CheckSum(Data, ucSize);

        // The on-wire length includes the length and checksum bytes, so the payload must be at
        // most 253 bytes to fit the single length byte.
        ucSize += 2;

        // Send the Length
        Buffer[0] = (byte)ucSize;
        if (!UartMembers.UARTSendData(ref Buffer, 1))
            return false;
        
        // Send the Checksum
        Buffer[0] = ucChksum;
        if (!UartMembers.UARTSendData(ref Buffer, 1))
            return false;

        // ucSize is restored so only the payload is written and the caller's count stays
        // unchanged.
        ucSize -= 2;

        // Send the Data
        if (!UartMembers.UARTSendData(ref Data, ucSize))
            return false;

        if (!ackExpected) return true;

        // Zero bytes are skipped while waiting for the reply; each wait is up to 500 ms and
        // msWaited reports only the last wait.
        do
        {
            if (!UartMembers.UARTReceiveData(ref Buffer, 1, 500, ref msWaited))
                return false;

            ucResult = Buffer[0];
            
        }
        while (ucResult == 0);

        // Anything other than ACK, including NAK or a status code, counts as failure.
        if (ucResult != COMMAND_ACK) return false;
        return true;
    }



    /// <summary>
    /// Logger object used to log relevant event information
    /// </summary>
    private static ILogger log = LoggerService.GetLogger();
}
