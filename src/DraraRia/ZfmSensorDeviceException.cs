/*
 * Defines an exception type for Zfm sensor device failures; each constructor forwards its message
 * and inner exception unchanged to the base Exception.
 */
using System;

namespace DraraRia
{
    public class ZfmSensorDeviceException : Exception
    {
        //
        // For guidelines regarding the creation of new exception types, see
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
        // and
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
        //

        public ZfmSensorDeviceException()
        {
        }

        public ZfmSensorDeviceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the original failure as InnerException, so code catching this wrapper can still
        /// read the underlying details.
        /// </summary>
        public ZfmSensorDeviceException(string message, Exception inner)
            : base(message, inner)
        {
        }

    }

}
