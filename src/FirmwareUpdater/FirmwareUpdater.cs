/*
 * Runs an external per-device firmware updater program, installed through a ClickOnce Start Menu
 * shortcut, and reads its result back from a text file. The constructor maps the chosen target to
 * four strings: shortcut path, process name, deployment manifest URL and result file path. Launch
 * uses those strings to clear any old result file and install the updater if its shortcut is
 * missing. It then starts the updater with the launch code's name as its argument, waits for the
 * new process to exit, and turns the first line of the result file into an UpdaterReturnCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FirmwareUpdater
{
    using System.Threading;

    public class FirmwareUpdater
    {
        /// <summary>
        /// Selects which set of shortcut, process name, manifest URL and result file the
        /// constructor assigns.
        /// </summary>
        public enum UpdaterTarget
        {
            GEN3_STANDARD,
            TRIAXIAL,
            QTFM2
        }

        /// <summary>
        /// The member name is passed to the updater as its command-line argument through
        /// ToString(), so renaming a member changes what the external program receives.
        /// </summary>
        public enum UpdaterLaunchCode
        {
            NOT_PROVIDED,
            CHECK_FOR_DEPLOYMENT_UPDATE_ONLY,
            CHECK_FIRMWARE_VERSION_ONLY,
            CHECK_AND_GET_DEPLOYMENT_UPDATE,
            UPDATE_ALWAYS,
            NONE,
            UPDATE_APP_SILENTLY,
            CHECK_FOR_SENSOR,
            UPDATE_APP_NOTIFY
        }

        /// <summary>
        /// Launch parses the first line of the result file into this enum by member name, so names
        /// must match the text the updater writes. Values such as UNKNOWN, UPDATER_PROCESS_FAILURE
        /// and UNHANDLED_EXCEPTION are also set locally by Launch.
        /// </summary>
        public enum UpdaterReturnCode
        {
            NO_ERROR,
            NEWER_FIRMWARE_IS_AVAILABLE,
            NEWER_FIRMWARE_IS_NOT_AVAILABLE,
            DEPLOYMENT_UPDATE_IS_AVAILABLE,
            DEPLOYMENT_UPDATE_IS_NOT_AVAILABLE,
            INPUT_PARAMETERS_INVALID,
            FIRST_RUN_AFTER_INSTALL,
            SENSOR_NOT_FOUND,
            PREREQUISITES_CHECK_FAILED,
            FIRMWARE_VERSION,
            TARGET_INCOMPATIBLE,
            COMM_WITH_TARGET_FAILED,
            DEPLOYMENT_UPDATE_FAILED,
            DEPLOYMENT_UPDATE_SUCCESSFUL,
            FIRMWARE_LOAD_FAILED,
            FIRMWARE_LOAD_SUCCESSFUL,
            NEW_VERSION_ERROR,
            UPDATER_PROCESS_FAILURE,
            UNHANDLED_EXCEPTION,
            UNKNOWN,
            ERR,
            NONE,
            ERR_INPUT_ARGUMENTS,
            TRUE,
            FALSE,
            ERR_UPDATE_FAILED,
            UPDATED,
            ERR_BAD_ENVIRONMENT,
            ERR_SCAN,
            ERR_STAGING,
            ERR_BADFIRMWARE,
            UPDATE_COMPLETE,
            ERR_UNHANDLED_EXCEPTION
        }
        public string ComPortString;
        public UpdaterTarget Target;
        public UpdaterLaunchCode LaunchCode;
        public UpdaterReturnCode ReturnCode;
        string applicationReferencePath;
        string appName;
        string updaterURL;
        string returnCodePath;
        bool bExists;
        string resultString;

        /// <summary>
        /// A target without a case falls to the default branch and leaves all four path and name
        /// fields null.
        /// </summary>
        public FirmwareUpdater(UpdaterTarget target, string comPortString)
        {

            ComPortString = comPortString;
            Target = target;
            switch(target)
            {
                default:
                    break;
                case UpdaterTarget.GEN3_STANDARD:
                    applicationReferencePath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs\ValdeVex\Gen3StandardFirmwareUpdater\Gen3StandardFirmwareUpdater.appref-ms";
                    appName = "Gen3StandardFirmwareUpdater";
                    updaterURL = "http://updates.example/Gen3StandardFirmwareupdater/Gen3StandardFirmwareUpdater.application";
                    // Path.Combine builds the result file path under the per-user local
                    // application data folder. The shortcut path above is built by concatenating a
                    // backslash-separated suffix onto the Start Menu folder.
                    returnCodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "Gen3StandardFirmwareUpdater", "ReturnCode.txt");
                    break;
                case UpdaterTarget.TRIAXIAL:
                    applicationReferencePath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs\ValdeVex\TriaxialFirmwareUpdater\TriaxialFirmwareUpdater.appref-ms";
                    appName = "TriaxialFirmwareUpdater";
                    updaterURL = "http://updates.example/triaxialfirmwareupdater/TriaxialFirmwareUpdater.application";
                    returnCodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "TriaxialFirmwareUpdater", "ReturnCode.txt");
                    break;
                case UpdaterTarget.QTFM2:
                    applicationReferencePath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs\ValdeVex\LCMFirmwareUpdater\LCMFirmwareUpdater.appref-ms";
                    appName = "LCMFirmwareUpdater";
                    updaterURL = "http://updates.example/lcmfirmwareupdater/LCMFirmwareUpdater.application";
                    returnCodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "LCMFirmwareUpdater", "ReturnCode.txt");
                    break;
            }
        }

        /// <summary>
        /// Example: Launch(CHECK_FIRMWARE_VERSION_ONLY) starts the shortcut with the argument
        /// "CHECK_FIRMWARE_VERSION_ONLY". If the updater then writes "NEWER_FIRMWARE_IS_AVAILABLE"
        /// as the file's first line, that value is stored in ReturnCode and returned. Every path
        /// through the try block below replaces the UNKNOWN set here.
        /// </summary>
        public UpdaterReturnCode Launch(UpdaterLaunchCode launchCode)
        {
            this.LaunchCode = launchCode;
            this.ReturnCode = UpdaterReturnCode.UNKNOWN;

            if(returnCodePath == "")
            {
                return(UpdaterReturnCode.INPUT_PARAMETERS_INVALID);
            }

            // Removing a leftover file keeps a result from an earlier run from being read as this
            // run's result.
            if(File.Exists(returnCodePath) == true)
            {
                File.Delete(returnCodePath);
            }

            bool bExists = File.Exists(applicationReferencePath);
            string resultString;
            if (bExists == true)
            {
                resultString = " was found.";
            }
            else
            {
                resultString = " was not found. (1)";
            }
            if (bExists == false)
            {
                Console.WriteLine("Installing Updater programmatically by the URL of application manifest.");
                // rundll32 with dfshim.dll's ShOpenVerbApplication asks ClickOnce to install the
                // application from its manifest URL. The call does not wait, so the loop below
                // polls for the shortcut to appear.
                Process.Start(@"rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + updaterURL);
                bExists = File.Exists(applicationReferencePath);
                Console.Write("Installing...");
                DateTime installTimeStamp = DateTime.Now;
                // Polls once per second for up to 300 seconds, printing a dot each time, and stops
                // early once the shortcut file exists.
                do
                {
                    bExists = File.Exists(applicationReferencePath);
                    Console.Write(".");
                    Thread.Sleep(1000);
                } while (bExists == false && (DateTime.Now - installTimeStamp).TotalSeconds < 300);
                Console.Write(".");
                if (bExists == true)
                {
                    resultString = " was found.";
                }
                else
                {
                    resultString = " was not found. (2)";
                }
                Console.WriteLine(applicationReferencePath + resultString);
                installTimeStamp = DateTime.Now;
                // Waits up to 20 seconds, checking every 200 ms, for a result file written by the
                // updater's own first run after install.
                do { Thread.Sleep(200); } while (File.Exists(returnCodePath) == false && (DateTime.Now - installTimeStamp).TotalSeconds < 20);
                if (File.Exists(returnCodePath) == true)
                {
                    string[] lines = File.ReadAllLines(returnCodePath);
                    // This value is only logged. The try block deletes the file and sets
                    // ReturnCode again on every path. The statement sits outside the try, so an
                    // exception from reading or parsing here reaches the caller.
                    this.ReturnCode = (UpdaterReturnCode)Enum.Parse(typeof(UpdaterReturnCode), lines[0]);
                    Console.WriteLine($"FirmwareUpdater process is completed with code {this.ReturnCode.ToString()}");
                }
            }

            try
            {
                DateTime initialTimeStamp = DateTime.Now;

                // Deleted again because the first-install branch above may have left a result file
                // behind.
                if (File.Exists(returnCodePath) == true)
                {
                    File.Delete(returnCodePath);
                }
                Console.WriteLine($"Launching FirmwareUpdater with LaunchCode {launchCode.ToString()}");

                int processID = 0;
                // Collects the IDs of updater processes already running, so the one started below
                // can be told apart by ID.
                List<int> proccesIDs = new List<int>();
                foreach (Process process in Process.GetProcessesByName(appName))
                {
                    proccesIDs.Add(process.Id);
                }
                Console.WriteLine("Waiting for FirmwareUpdater to start");
                bool bTimedOut = false;
                // The updater process is found by name afterwards rather than through the object
                // Process.Start returns. The using only disposes that object.
                using (Process.Start(applicationReferencePath, launchCode.ToString()))
                {
                    // Spins until the number of processes with this name changes from the snapshot
                    // count. It gives up once more than 20 seconds have passed since
                    // initialTimeStamp, which was taken before the file deletion.
                    while (Process.GetProcessesByName(appName).Count() == proccesIDs.Count())
                    {
                        TimeSpan elapsedTime = DateTime.Now - initialTimeStamp;
                        if(elapsedTime.TotalSeconds > 20)
                        {
                            bTimedOut = true;
                            break;
                        }

                    }
                    if(bTimedOut == false)
                    {
                        Console.Write("FirmwareUpdater started...");

                        foreach (Process process in Process.GetProcessesByName(appName))
                        {
                            // The first ID missing from the snapshot is treated as the newly
                            // started updater.
                            if (!proccesIDs.Contains(process.Id))
                            {
                                processID = process.Id;
                                break;
                            }

                        }
                        // processID stays 0 if no new process was found, for example when it
                        // exited between the count check and this loop. In that case there is
                        // nothing to wait on.
                        if (processID != 0)
                        {
                            Process.GetProcessById(processID).WaitForExit();
                        }

                        // The timer is reset so the result file gets a fresh 20-second window
                        // after the updater exits, checked every 200 ms.
                        initialTimeStamp = DateTime.Now;
                        while (true)
                        {

                            Thread.Sleep(200);
                            if (File.Exists(returnCodePath) == true)
                            {
                                break;
                            }
                            else
                            {
                                TimeSpan elapsedTime = DateTime.Now - initialTimeStamp;
                                if (elapsedTime.TotalSeconds >= 20) { break; }
                            }
                        }
                        Console.WriteLine("finished");
                    }
                    else
                    {
                        Console.WriteLine($"Timed out waiting for {appName} to start.");
                    }
                }
                if (bTimedOut == false)
                {
                    // If the result file never appeared, ReadAllLines throws. If the file is
                    // empty, lines[0] throws. A first line that names no enum member makes
                    // Enum.Parse throw. All three cases land in the catch and become
                    // UNHANDLED_EXCEPTION.
                    string[] lines = File.ReadAllLines(returnCodePath);
                    this.ReturnCode = (UpdaterReturnCode)Enum.Parse(typeof(UpdaterReturnCode), lines[0]);
                    Console.WriteLine($"FirmwareUpdater process is completed with code {this.ReturnCode.ToString()}");
                }
                else
                {
                    // Reached only when no new updater process appeared within 20 seconds.
                    this.ReturnCode = UpdaterReturnCode.UPDATER_PROCESS_FAILURE;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
                this.ReturnCode = UpdaterReturnCode.UNHANDLED_EXCEPTION;
            }
            finally
            {
                // Runs on success, timeout and exception alike, so the final code is always
                // printed before it is returned.
                Console.WriteLine("Exiting with ReturnCode " + this.ReturnCode.ToString());
            }
            return this.ReturnCode;
        }
    }
}
