/*
 * Carries a response's packet, command and payload strings and its channel to event handlers; the
 * constructor copies all four arguments.
 */
using System;

namespace DraraRia
{
	public class ResponseEventArgs : EventArgs
    {
		public string CommandString;
		public string PayloadString;
		public string PacketString;
		public uint Channel;

		public ResponseEventArgs(string packetString, string commandString, string payloadString, uint channel)
        {
	        CommandString = commandString;
	        PayloadString = payloadString;
            PacketString = packetString;
            Channel = channel;
        }
    }
}
