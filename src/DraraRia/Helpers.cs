/*
 * Static utilities shared across the library. The logger stays null until EnableLogging installs
 * an NLog-backed factory, and the log wrappers drop messages while it is null. Other helpers
 * rotate text bytes, parse COM port numbers, build trace text from caller attributes, resolve
 * paths and probe files for locks. The lock probe is one chain: FileIsInUse retries an open for
 * about a second through TryOpen and _tryOpen, and only lock-related IOExceptions count as in use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DraraRia
{
  public static class Helpers
    {
        /// <summary>
        /// Only the log wrappers below check this for null; anything calling it directly needs
        /// EnableLogging to have run.
        /// </summary>
        public static Slf.ILogger log;

        private const uint HRFileLocked =  0x80070020;
        private const uint HRPortionOfFileLocked = 0x80070021;

        public static void EnableLogging()
        {
            Slf.LoggerService.FactoryResolver = new Slf.Resolvers.SimpleFactoryResolver(new SLF.NLogFacade.NLogLoggerFactory());
            Helpers.log = Slf.LoggerService.GetLogger("Logger.Name");
            Helpers.log.Info("---------- Logging started in ValdeVex Dll -------------");
            string myAssemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Helpers.log.Info("Starting from assembly folder " + myAssemblyFolder);
        }

        public static void logInfo(string logString)
        {
            if (log != null)
            {
                log.Info(logString);
            }
        }

        public static void logDebug(string logString)
        {
            if (log != null)
            {
                log.Debug(logString);
            }
        }

        public static void logWarn(string logString)
        {
            if (log != null)
            {
                log.Warn(logString);
            }
        }

        public static void logError(string logString)
        {
            if (log != null)
            {
                log.Error(logString);
            }
        }

        /// <summary>
        /// Each rotation below is exactly half its range, so a second application restores every
        /// rotated byte.
        /// </summary>
        public static string Deobfuscate(string token)
        {
            Rot2817(token, out string retString);
            return retString;

        }
        static void Rot2817(string value, out string outString)
        {
            // Null or empty input is returned as is.
            if (String.IsNullOrEmpty(value))
            {
                outString = value;
                return;
            }

            Byte rotValueUpper = 28;
            Byte rotValueLower = 17;
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(value);

            for (int i = 0; i < data.Length; i++)
            {
                // Bytes 35 to 90 form a 56-value ring rotated by 28, so 35 becomes 63 and 63
                // becomes 35. Bytes 93 to 126 form a 34-value ring rotated by 17, so 93 becomes
                // 110. Every other byte passes through unchanged, including 91, 92, values below
                // 35 and each byte of a non-ASCII character.
                if (data[i] >= 35 && data[i] <= 90)
                {
                    data[i] = (Byte)(35 + (data[i] - 35 + rotValueUpper) % 56);
                }
                else if (data[i] >= 93 && data[i] <= 126)
                {
                    data[i] = (Byte)(93 + (data[i] - 93 + rotValueLower) % 34);
                }
            }

            outString = System.Text.Encoding.UTF8.GetString(data);
        }


        /// <summary>
        /// Returns 0 unless the string starts with COM, case-sensitively, and its digits give 1 to
        /// 255. Digits anywhere are joined, so COM1x2 yields 12. A null argument throws, and so
        /// does a digit run too large for uint.Parse.
        /// </summary>
        public static uint NumberFromComPortString(string comPortString)
        {
            uint comPortNumber = 0;
            if (!comPortString.StartsWith("COM"))
            {
                return comPortNumber;
            }
            else 
            {
                string numStr = new string(comPortString.Where(Char.IsDigit).ToArray());
                if (!String.IsNullOrEmpty(numStr))
                {
                    uint num = uint.Parse(numStr);
                    if (num > 0 && num < 256)
                    {
                        comPortNumber = num;
                    }                    
                }

            }
            return comPortNumber;
           
        }
        
        /// <summary>
        /// Returns the arrow, message, member name and file name, e.g. " -&gt;start Load in:
        /// FirmwareLoader.cs".
        /// </summary>
        public static string GetTraceMessage(string message = "", 
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string filename = Path.GetFileName(sourceFilePath);
            string str = " ->" ;
            str += message + " " + memberName + " in: " + filename;
            return str;
        }

        
        /// <summary>
        /// Always sets fullPath to the absolute combined path, resolved against the current
        /// directory, even when it returns false.
        /// </summary>
        public static bool VerifyPath(string folder, string filename, ref string fullPath)
        {
            bool retVal = false;
            fullPath = Path.GetFullPath(Path.Combine(folder, filename));

            if (File.Exists(fullPath))
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true only when the file stays locked for the whole one-second window. Other
        /// IOExceptions propagate, so a missing file throws FileNotFoundException instead of
        /// returning.
        /// </summary>
        public static bool FileIsInUse(string filePath)
        {
            Stream stream = null;
            try
            {
                TimeSpan tSpan = TimeSpan.FromSeconds(1);
                if (!TryOpen(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite
                    , tSpan, out stream))
                {
                    return true;
                }

            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        private static bool TryOpen(
            string path, FileMode fileMode, FileAccess fileAccess, 
            FileShare fileShare, TimeSpan timeout, out Stream stream)
        {
            // Retries with no pause between attempts, and gives up with stream null once the clock
            // passes the deadline.
            DateTime giveUpTime =  DateTime.Now + timeout;
        
            while (DateTime.Now < giveUpTime)
            {
                if (_tryOpen(path, fileMode, fileAccess, fileShare, out stream))
                    return true;
            }

            stream = null;
            return false;
        }

        private static bool _tryOpen(
            string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare,
                out Stream stream)
        {
            try
            {
                stream = File.Open(path, fileMode, fileAccess, fileShare);
                return true;

            }
            catch (IOException ioException)
            {
                // A lock error becomes false so TryOpen can retry; anything else is rethrown.
                if (!FileIsLocked(ioException))
                    throw;

                //if we get here file is locked!
                stream = null;
                return false;
            }
        }
        private static bool FileIsLocked(IOException ioException)
        {
            uint hr = (uint)Marshal.GetHRForException(ioException);
            return hr == HRFileLocked || hr == HRPortionOfFileLocked;
        }
    }
  
}
