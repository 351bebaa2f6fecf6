/*
 * A firmware exception that logs an error through a shared static logger in each constructor, so
 * every instance is logged when created, caught or not; the wrapping form also logs the inner
 * exception.
 */
using System;


namespace DraraRia
{
    public class FirmwareException : Exception
    {
        private static Slf.ILogger log = Slf.LoggerService.GetLogger();
        public FirmwareException()
        {
            log.Error("Exception: FirmwareException class");
        }
        public FirmwareException(string message) : base (message)
        {
            log.Error("Exception: FirmwareException:  " + message);
        }
        public FirmwareException(string message, Exception inner) : base(message, inner)
        {
            log.Error(inner, "Exception: FirmwareException:  " + message);
        }
    }

}
