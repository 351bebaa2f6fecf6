/*
 * Defines an exception type for Qtfm2 sensor device failures, carrying a message and optionally an
 * underlying cause through to the base Exception.
 */
using System;

namespace DraraRia
{
    public class Qtfm2SensorDeviceException : Exception
    {
        //
        // For guidelines regarding the creation of new exception types, see
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
        // and
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
        //

        public Qtfm2SensorDeviceException()
        {
        }

        public Qtfm2SensorDeviceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Passes the caught exception on as InnerException, so its type and stack trace survive
        /// the wrapping.
        /// </summary>
        public Qtfm2SensorDeviceException(string message, Exception inner)
            : base(message, inner)
        {
        }

    }

}
