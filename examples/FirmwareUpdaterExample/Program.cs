/*
 * Checks the launch code argument, then makes one updater call with it and an optional port and
 * prints the result; exit code 1 means bad arguments.
 */
using System;
using static FirmwareUpdater.FirmwareUpdater;

namespace FirmwareUpdaterExample
{
    /// <summary>
    /// Starts the installed LCMFirmwareUpdater through FirmwareUpdater and prints the code it
    /// returns. Usage: FirmwareUpdaterExample.exe LAUNCH_CODE [COMn]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // Enum.TryParse is case-sensitive here, and it also accepts a numeric string, even one
            // that names no member.
            if (args.Length < 1 || !Enum.TryParse(args[0], out UpdaterLaunchCode launchCode))
            {
                Console.WriteLine("Usage: FirmwareUpdaterExample.exe LAUNCH_CODE [COMn]");
                Console.WriteLine("LAUNCH_CODE: " + string.Join(", ", Enum.GetNames(typeof(UpdaterLaunchCode))));
                return 1;
            }
            // With no second argument the port is an empty string, not null.
            string port = args.Length > 1 ? args[1] : "";

            UpdaterReturnCode returnCode = new FirmwareUpdater.FirmwareUpdater(UpdaterTarget.QTFM2, port).Launch(launchCode);

            Console.WriteLine("Updater returned " + returnCode);
            // Returns 0 whatever code the updater gave.
            return 0;
        }
    }
}
