/*
 * Defines SensorDeviceException and SensorCommandException, each with empty, message and
 * message-with-inner-exception constructors that forward to Exception.
 */
using System;
using DraraRia;

namespace DraraRia
{
	public class SensorDeviceException : Exception
	{
		public SensorDeviceException()
		{			
		}

		public SensorDeviceException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// The inner exception is kept as InnerException, so the original failure stays available.
		/// </summary>
		public SensorDeviceException(string message, Exception inner)
			: base(message, inner)
		{
		}

	}
}

namespace DraraRia
{
	public class SensorCommandException : Exception
	{
		public SensorCommandException()
		{
		}

		public SensorCommandException(string message)
			: base(message)
		{
		}

		public SensorCommandException(string message, Exception inner)
			: base(message, inner)
		{
		}

	}
}
