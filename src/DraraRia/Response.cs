/*
 * Holds one device response as packet, command, payload and channel strings, plus numeric channel
 * and payload values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace DraraRia
{
	public class Response
	{
		public string PacketString;
		public string CommandString;
		public string PayloadString;
		public string ChannelString;
		public UInt32 Channel;

		public UInt32 PayloadI32;
		public UInt16 PayloadI16;


		public Response()
		{
			
		}

		
	}
}
