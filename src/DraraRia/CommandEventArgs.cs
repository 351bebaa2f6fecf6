/*
 * Carries a command's packet and payload strings, its channel, and whether a result should be
 * returned, to event handlers.
 */
using System;

namespace DraraRia
{
	public class CommandEventArgs : EventArgs
    {
		public string PayloadString;
		public string PacketString;
		public uint Channel;
		public bool ReturnOfResultExpected;

		/// <summary>
		/// The packet string is the first argument and the payload the second, though the fields
		/// are assigned in the opposite order.
		/// </summary>
		public CommandEventArgs(string packetString, string payloadString, uint channel, bool returnOfResultExpected)
        {
	        PayloadString = payloadString;
            PacketString = packetString;
            Channel = channel;
													  
		    ReturnOfResultExpected = returnOfResultExpected;
        }
    }
}
