/*
 * Runs a console-hosted firmware update for a sensor on a serial port. It reads its arguments from
 * the command line or from ClickOnce activation data, turns them into a launch mode, COM port and
 * package path, and then drives a state machine held in the static updaterState. With scanning
 * enabled the states run STARTUP, CHECKING_PREREQUISITES, SCANNING, CHECKING (reads the package
 * version), STAGING and LOADING (bootstrap loader, then a load of the staged image); without
 * scanning the run stops after the prerequisites. Runs that end normally pass through CLEANUP,
 * which writes the UpdaterReturnCode name to ReturnCode.txt, and Main also returns that code as
 * the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using FirmwareUpdater;
using DraraRia;
using Slf;


namespace LCMFirmwareUpdater
{
    internal class Program
    {
        /// <summary>
        /// Steps of one run; ChangeState moves between them and the loop handles one state per
        /// pass. CLEANUP is the only state that moves to EXIT, and EXIT ends the loop.
        /// </summary>
        private enum UpdaterState
        {
            CHECK_FOR_UPDATES,
            STARTUP,
            CHECKING_PREREQUISITES,
            SCANNING,
            STAGING,
            CHECKING,
            LOADING,
            CLEANUP,
            EXIT
        }

        /// <summary>
        /// Kept in a static field so the named mutex created in Main stays referenced for as long
        /// as the process runs.
        /// </summary>
        private static Mutex applicationMutex = null;
        /// <summary>
        /// Assigned at the start of Main; every method here logs through it, so none of them may
        /// run before that assignment.
        /// </summary>
        public static ILogger log;


        // Qtfm sensor type codes
        private static List<string> TargetSensorDescriptionList = new List<string>() {"LCM", "TM4C123", "FPGA"};

        /// <summary>
        /// Starting state of the loop. Argument handling replaces it with CLEANUP when the input is
        /// unusable, so such runs go straight to writing the return code.
        /// </summary>
        private static UpdaterState updaterState = UpdaterState.STARTUP;

        //Path to Package .bin file holding firmware.
        private static string firmwarePath;

        private static string passwordPath;

        private static uint updateFromVersionNumber;

        // Version number of firmware package to be deployed
        // When package is deserialized this will take on the version number inside the package.
        private static uint firmwarePackageVersionNumber;

        /// <summary>
        /// Win32 call, used once in Main to make the console window visible.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetConsoleWindow();

        private static int Main(string[] args)
        {
            // Command 5 is SW_SHOW, which shows the window at its current size and position.
            ShowWindow(GetConsoleWindow(), 5); //Show Debug/Command Line window

            // Code reported at the end unless a state overwrites it. Traced example: launch mode
            // UPDATE_ALWAYS sets scanForSensors to false, so the run goes STARTUP,
            // CHECKING_PREREQUISITES, CLEANUP and reports this ERR value.
            FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR;

            // Stays NONE when the argument list is null or fails the count or null checks, because
            // the Enum.Parse at the end of the argument block is then skipped; the switch below
            // then keeps the default flags.
            FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode updaterLaunchCode = FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.NONE;

            // The resolver must be installed before GetLogger is called, so that the returned
            // logger is built by the NLog factory.
            LoggerService.FactoryResolver = new Slf.Resolvers.SimpleFactoryResolver(new SLF.NLogFacade.NLogLoggerFactory());
            // Ok, at this point we have our storeage for our log file, so, crack on!
            log = LoggerService.GetLogger("Logger.Name");

            //Say hello and log the firmware updater app version
            var adAssemblyName = Assembly.GetExecutingAssembly().FullName.Split(',');
            // FullName has the form "Name, Version=a.b.c.d, Culture=..., PublicKeyToken=..."; the
            // first comma-separated part is the simple name.
            string appName = adAssemblyName[0];
            string appVer = "";

            // Scans the remaining parts for the Version key; appVer stays empty if none is found.
            for (int ii = 1; ii < adAssemblyName.Length; ii++)
            {
                string[] parts = adAssemblyName[ii].Split('=');
                // Parts after the first start with a space, so Trim is needed before the key is
                // compared.
                if (parts[0].Trim().ToLower() == "version")
                {
                    Version ver = new Version(parts[1]);
                    // Rebuilds the four-part version string from the parsed Version.
                    appVer = $"{ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
                    break;
                }
            }

            // DeploymentVersion returns an empty string when the app is not network deployed, and
            // that case is shown as "(not deployed)".
            string depVer = DeploymentVersion() == "" ? "(not deployed)" : DeploymentVersion();

            log.Info("---------- " + appName + "  " + appVer + "   Deployment:" + depVer + " ---------");

            System.Console.WriteLine(appName + "  " + appVer + "  Deployment: " + depVer);

            //Check for other instances
            Process runningInstance = null;
            // Creates a named mutex and, when it is new, takes ownership of it. createdNew is
            // false when a mutex of this name already exists, which means another instance holds
            // it.
            applicationMutex = new System.Threading.Mutex(true, "LCMFirmwareUpdater", out var createdNew);
            // A second instance only warns and logs; it goes on running instead of exiting.
            if (!createdNew)
            {
                MessageBox.Show(
                    $"There appears to be another instance of the {Application.ProductName} application running, but it cannot be brought to the front.\r\nThis instance will run but may interfere with the other one.",
                    Application.ProductName);
                log.Info("App already running");
            }

            // Deal with any unhandled exceptions
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // With CatchException set, exceptions on Windows Forms message-loop threads go to this
            // handler instead of ending the process directly.
            Application.ThreadException += ApplicationOnThreadException;
            // Receives exceptions that no handler catches on any thread, including the one
            // rethrown from Main's catch block.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            //Default assumptions
            TM4C123FirmwareLoader loader = null;
            int comPortNumber = 0;
            Qtfm2Sensor tester = null;
            string descriptionFatweb = "";
            // Serial adapter description; it is copied into descriptionFatweb and appears only in
            // the SCANNING log message.
            string descriptionTarget = "FT230X Basic UART";
            // Both flags are set again from the launch mode by the switch before the loop.
            bool scanForSensors = false;
            bool downloadFirmware = true;
            string comPortString = "";
            // Default launch mode, used when only the port and package are given.
            string launchCode = FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_ALWAYS.ToString();
            // Package file name used when no package argument is given; STARTUP combines it with
            // the Package folder beside the executable.
            string filenameNew = "LCM_Master_Firmware_V3_28.cpp.bin";
            string devicePath = "";
            string[] argArray = null;

            // Fixed per-user location for the outcome. The ValdeVex\LCMFirmwareUpdater folder must
            // already exist when CLEANUP writes here, because File.WriteAllText does not create
            // folders.
            string returnCodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "LCMFirmwareUpdater", "ReturnCode.txt");
   
            bool updateSensors = false;

            try
            {
                log.Info("ReturnCodePath is " + returnCodePath);

                // Removing the previous result means the file afterwards holds only this run's
                // code, or is absent if the run ended with an exception.
                if (System.IO.File.Exists(returnCodePath))
                {
                    //Delete the file so that it doesn't linger around between updates
                    File.Delete(returnCodePath);
                    log.Info("Deleted " + returnCodePath);
                }

                log.Info("Checking input parameters");

                // Either ClickOnce activation data or the raw command line, which includes the
                // executable path at index 0.
                argArray = startUpParams();

                if (argArray != null)
                {
                    // Without ClickOnce, arg 0 is the exe path, so three entries means path,
                    // launch mode and port as a minimum. ClickOnce activation data has no such
                    // entry, so there two entries are the minimum.
                    if (argArray.Count() < (ApplicationDeployment.IsNetworkDeployed ? 2 : 3))
                    {
                        log.Error("Not enough command line arguments provided, exiting...");
                        System.Console.WriteLine("Not enough command line arguments provided, exiting...");
                        ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_INPUT_ARGUMENTS;
                        ChangeState(UpdaterState.CLEANUP);
                    }
                    else if (argArray[0] == null)
                    {
                        log.Error("No input argument provided, exiting...");
                        System.Console.WriteLine("No input argument provided, exiting...");
                        ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_INPUT_ARGUMENTS;
                        ChangeState(UpdaterState.CLEANUP);
                    }
                    else
                    {
                        // Logs every argument with its index before any of them is interpreted.
                        for (uint ii = 0; ii < argArray.Length; ii++)
                        {
                            log.Info("Input arg {0} is: {1}", ii, argArray[ii].ToString());
                        }

                        log.Info("Verbatim input arg 0 is: " + argArray[0]);

                        //Starting index for input args is different when running ClickOnce than otherwise
                        var argStartIndex = ApplicationDeployment.IsNetworkDeployed ? 0 : 1;


                        // With exactly two real arguments that do not start with a launch mode,
                        // the launch mode was left out and they are taken as port and package.
                        // The index is moved back by one, so port = arg[argStartIndex + 1] is the
                        // first real argument and the package the second. Two real arguments that
                        // start with a launch mode are the launch mode and port, with no package.
                        if (argArray.Count() - argStartIndex == 2 && !Enum.IsDefined(typeof(FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode), argArray[argStartIndex]))
                        {
                            //Assume that arg0 is updateString and not given, which is OK
                            launchCode = FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_ALWAYS.ToString();
                            // Example without ClickOnce: "exe COM4 C:\pkg\fw.bin" has count 3 and
                            // start index 1. "COM4" is not a launch code name, so the index
                            // becomes 0, the port is arg 1 and the package is arg 2.
                            argStartIndex -= 1;
                        }
                        else
                        {
                            // Taken as is; Enum.Parse below rejects any name that does not match a
                            // launch code exactly, including by letter case.
                            launchCode = argArray[argStartIndex];
                        }

                        // The port is at argStartIndex + 1. The minimum count checked above makes
                        // sure this index exists in both the ClickOnce and the command-line
                        // layouts.
                        if (argArray[argStartIndex + 1] != null)
                        {
                            comPortString = argArray[argStartIndex + 1];
                            comPortNumber = (int)Helpers.NumberFromComPortString(comPortString);
                            // Accepts port numbers 1 to 255; any other value ends the run with
                            // ERR_INPUT_ARGUMENTS, although parsing of the remaining arguments
                            // still continues.
                            if ((comPortNumber > 0) && (comPortNumber < 256))
                            {
                                log.Info("Sensor at com port number " + comPortNumber.ToString());

                                // Used only for the port check below; SCANNING makes a new
                                // Qtfm2Sensor for the states that follow it.
                                tester = new Qtfm2Sensor(999, comPortNumber, "");

                                // The connection object of the Qtfm2Sensor can be created even if the port
                                // cannot actually be opened, so compare its port number to the com port number
                                // passed in to the updater exe.
                                // Let's say the com port was passed in as 4, which isn't an existing serial port.
                                // tester.connection is created, but tester.connection.PorNumber == 3, since the
                                // Open() failed.

                                if (tester.Connection.PortNumber != comPortNumber)
                                {
                                    log.Info("Cannot open COM port.");
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_INPUT_ARGUMENTS;
                                    ChangeState(UpdaterState.CLEANUP);
                                }
                            }
                            else
                            {
                                log.Info("COM port passed in input args but is invalid.");
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_INPUT_ARGUMENTS;
                                ChangeState(UpdaterState.CLEANUP);
                            }
                        }

                        // This sets firmwarePath to the given path, whether or not the file exists.
                        // STARTUP keeps it only when the file exists. With no package argument the
                        // default file name is used.
                        if (argArray.Count() > argStartIndex + 2 && argArray[argStartIndex + 2] != null)
                        {
                            // Splits the package argument. A bare file name gives an empty folder,
                            // and VerifyPath then resolves it against the current directory.
                            devicePath = Path.GetDirectoryName(argArray[argStartIndex + 2]);
                            filenameNew = Path.GetFileName(argArray[argStartIndex + 2]);

                            // VerifyPath assigns the absolute path to firmwarePath whether or not
                            // the file exists; its return value only decides whether the line is
                            // logged.
                            if (Helpers.VerifyPath(devicePath, filenameNew, ref firmwarePath))
                            {
                                log.Info("Package file:  " + firmwarePath);
                            }
                        }

                        

                        descriptionFatweb = descriptionTarget;

                        if (!ApplicationDeployment.IsNetworkDeployed)
                        {
                            log.Info("Not a ClickOnce-installed app, but running standalone..");
                        }

                        // Throws ArgumentException for a code that is not an enum name, and the
                        // outer catch logs it and rethrows. This parse also runs when the port
                        // check above has already chosen CLEANUP.
                        updaterLaunchCode = (FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode)Enum.Parse(typeof(FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode), launchCode);
                        log.Info("Launch code is " + updaterLaunchCode.ToString());
                    }
                }
                else //argArray == null
                {
                    //For a ClickOnce app, input arg check will likely get us to here.  (Autolaunch comes after an update is installed).
                    if (ApplicationDeployment.IsNetworkDeployed)
                    {
                        // Reached with ClickOnce when ActivationData is null. First-run details
                        // are logged here because the run ends right after.
                        ApplicationDeployment deployment = ApplicationDeployment.CurrentDeployment;

                        if (deployment.IsFirstRun)
                        {
                            // this is the first run after an update so write these to the logfile
                            log.Info("_args is null and IsFirstRun is true.");
                            // The version of the application that just got updated and now we're running it
                            log.Info("CurrentDeployment.CurrentVersion = {0}", deployment.CurrentVersion);
                            log.Info("CurrentDeployment.IsFirstRun = {0}", deployment.IsFirstRun);
                            log.Info("CurrentDeployment.TimeOfLastUpdateCheck = {0}", deployment.TimeOfLastUpdateCheck);
                            log.Info("CurrentDeployment.UpdatedVersion = {0}", deployment.UpdatedVersion);
                        }
                    }

                    log.Info("_args is null, exiting. (probable ClickOnce auto-launch right after installation)");
                    // NONE is the code written for a launch without arguments, so a caller can
                    // tell it apart from argument errors.
                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.NONE;
                    ChangeState(UpdaterState.CLEANUP);

                }


                // Maps the launch mode to the two flags. scanForSensors decides whether the loop
                // goes past CHECKING_PREREQUISITES, and downloadFirmware is passed to Stage.
                switch (updaterLaunchCode)
                {
                    case FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_ALWAYS:
                    case FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_APP_SILENTLY:
                        // UPDATE_ALWAYS and UPDATE_APP_SILENTLY do not scan, so when they start
                        // from STARTUP they end after the prerequisites check.
                        scanForSensors = false;
                        break;
                    case FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.CHECK_FOR_SENSOR:
                        scanForSensors = true;
                        break;
                    case FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_APP_NOTIFY:
                        // UPDATE_APP_NOTIFY scans, and then stages with downloadFirmware set to
                        // false.
                        downloadFirmware = false;
                        scanForSensors = true;
                        break;
                    // NONE keeps scanForSensors false and downloadFirmware true.
                    case FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.NONE:
                        //Use defaults
                        break;
                }

                //Now run the state machine
                do
                {
                    // Each pass handles the current state; the loop condition stops the loop once
                    // CLEANUP has set EXIT.
                    switch (updaterState)
                    {
                        // Logs deployment details, sets TRUE or FALSE from the ClickOnce update
                        // check, then branches on the launch mode; only UPDATE_APP_SILENTLY
                        // installs an application update here.
                        case UpdaterState.CHECK_FOR_UPDATES:

                            log.Info("Deployment details");

                            if (LogCurrentDeployment())
                            {
                                log.Info("Logged deployment details");
                                System.Console.WriteLine("Logged deployment details");
                            }
                            else
                            {
                                log.Info("No deployment details available, probably running locally in debugger.");
                                System.Console.WriteLine("No deployment details available, probably running locally in debugger.");
                            }

                            // UpdateIsAvailable asks the deployment server, and returns false when
                            // the app is not network deployed.
                            updateSensors = UpdateIsAvailable();
                            if (updateSensors)
                            {
                                System.Console.WriteLine("Firmware update is available.");
                                log.Info("Firmware update is available");
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.TRUE;
                            }
                            else
                            {
                                log.Info("No update available");
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.FALSE;
                            }

                            if (updaterLaunchCode == FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_ALWAYS)
                            {
                                ChangeState(UpdaterState.CLEANUP);
                            }
                            else if (updaterLaunchCode == FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.UPDATE_APP_SILENTLY)
                            {
                                if (updateSensors == false)
                                {
                                    ChangeState(UpdaterState.CLEANUP);
                                }
                                else
                                {

                                    // Update checks again and installs synchronously; its result
                                    // replaces TRUE with UPDATED or ERR_UPDATE_FAILED.
                                    if (!Update())
                                    {
                                        ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_UPDATE_FAILED;
                                        ChangeState(UpdaterState.CLEANUP);
                                    }
                                    else
                                    {
                                        ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.UPDATED;
                                        ChangeState(UpdaterState.CLEANUP);
                                    }
                                }
                            }
                            else if (updaterLaunchCode == FirmwareUpdater.FirmwareUpdater.UpdaterLaunchCode.CHECK_FOR_SENSOR)
                            {

                                    ChangeState(UpdaterState.CHECKING_PREREQUISITES);
                            }
                            else
                            {
                                // Other launch modes go on to STARTUP to locate the package.
                                ChangeState(UpdaterState.STARTUP);
                            }
                            break;
                        case UpdaterState.STARTUP:
                            // A package path taken from the arguments is kept when the file is
                            // there; otherwise the Package folder beside the exe plus the given
                            // file name is used.
                            firmwarePath = File.Exists(firmwarePath) ? firmwarePath : Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Package"), filenameNew);

                            ChangeState(UpdaterState.CHECKING_PREREQUISITES);
                            break;
                        case UpdaterState.CHECKING_PREREQUISITES:
                            {
                                // Folder of the package path chosen in STARTUP. CreateDirectory
                                // also creates any missing parent folders and throws if it cannot,
                                // and the outer catch then rethrows that exception.
                                string firmwareFolder = Path.GetDirectoryName(firmwarePath);
                                if (PrerequisitesCheck.FolderExists(firmwareFolder) == false)
                                {
                                    //As of 5/18/2018 the program will create this folder if it doesn't exist
                                    Directory.CreateDirectory(firmwareFolder);
                                }

                                if (PrerequisitesCheck.FolderExists(firmwareFolder) == false)
                                {
                                    log.Info("Prerequisites check failed, Package folder does not exist or cannot be accessed. ");
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_BAD_ENVIRONMENT;
                                    ChangeState(UpdaterState.CLEANUP);
                                }


                                log.Info("Prerequisites check...");
                                System.Console.WriteLine("Prerequisites check...");
                                if (CheckPrerequisites() == false)
                                {
                                    log.Info("Prerequisites check failed...");
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_BAD_ENVIRONMENT;
                                    ChangeState(UpdaterState.CLEANUP);
                                }
                                // Without scanning the run ends here; with scanning the sensor
                                // port is checked next.
                                if (scanForSensors == false)
                                {
                                    ChangeState(UpdaterState.CLEANUP);
                                }
                                else
                                {
                                    ChangeState(UpdaterState.SCANNING);
                                }

                                break;
                            }
                        case UpdaterState.SCANNING:
                        {

                            // A port was given in the arguments. An empty string means none was
                            // given, and the sensor then counts as not found.
                            if (comPortString != "")
                            {
                                // A new sensor object on the same port; this is the object that
                                // LOADING later calls StartBootstrapLoader on.
                                tester = new Qtfm2Sensor(999, comPortNumber, "");
                                // Compares exact names against the ports Windows currently
                                // reports; for example, comPortNumber 4 must appear as COM4.
                                var found = SerialPort.GetPortNames().Any(x => x == $"COM{comPortNumber}");
                                if (tester.Connection != null && found == true)
                                {
                                    ChangeState(UpdaterState.CHECKING);
                                }
                                else
                                {
                                    log.Info("Sensor at " + comPortString + " not found, exiting.");
                                    System.Console.WriteLine("Sensor not found, exiting.");
                                    // The message box blocks until it is closed, so this path
                                    // waits for someone at the screen before CLEANUP.
                                    MessageBox.Show("Sensor not found, exiting.  \nIs the sensor open in another app?", "Firmware Updater", MessageBoxButtons.OK);
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_SCAN;
                                    ChangeState(UpdaterState.CLEANUP);
                                }
                            }
                            else
                            {
                                log.Info("Scanning for sensor using FTDI product description...");
                                log.Info("Sensor with description string " + descriptionFatweb + " not found, exiting.");
                                System.Console.WriteLine("Sensor not found, exiting.");
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_SCAN;
                                ChangeState(UpdaterState.CLEANUP);
                            }
                            break;
                        }
                        case UpdaterState.CHECKING:
                        {

                            // The loader is created before the file check, so the finally block
                            // calls CleanUp on it even when the package is missing.
                            loader = new TM4C123FirmwareLoader();
                            if (!File.Exists(firmwarePath))
                            {
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_INPUT_ARGUMENTS;
                                log.Info(firmwarePath + " was not found.");
                                System.Console.WriteLine(firmwarePath + " was not found.");
                                System.Console.WriteLine("Load terminated unsuccessfully.");
                                ChangeState(UpdaterState.CLEANUP);
                            }
                            else
                            {
                              
                                // Reads the package to get its version number, which this state
                                // only logs.
                                firmwarePackageVersionNumber = TM4C123FirmwareLoader.DeserializePackage(firmwarePath).FirmwareVersionNumber;
                                log.Info("Firmware Package version number:  " + firmwarePackageVersionNumber.ToString());

                                ChangeState(UpdaterState.STAGING);
                            }
                            break;
                        }
                        case UpdaterState.STAGING:
                        {
                            System.Console.WriteLine("Staging...");
                            log.Info("Staging...");

                            //Here we update the path to the Package to include the explicit filename apart the directory part..
                            //its folder is the one CHECKING found the package in..

                            Helpers.VerifyPath(Path.GetDirectoryName(firmwarePath), filenameNew, ref firmwarePath);

                            // Stage receives the port string, the package path and the download
                            // flag. Success leads to LOADING, which works from the staged data.
                            if (loader.Stage(comPortString, firmwarePath, downloadFirmware))
                            {
                                log.Info("Staging successful");
                                log.Info("Firmware entry point is " + loader.EntryPoint);
                                ChangeState(UpdaterState.LOADING);
                            }
                            else
                            {
                                log.Info("Staging unsuccessful");
                                MessageBox.Show("Staging unsuccessful, exiting.", "Firmware Updater", MessageBoxButtons.OK);
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_STAGING;
                                ChangeState(UpdaterState.CLEANUP);
                            }
                            break;
                        }
                        case UpdaterState.LOADING:
                        {
                            bool success;
                            log.Info("Updating firmware in sensor at " + comPortString);
                            // Puts the sensor into its bootstrap loader through the object made in
                            // SCANNING. Failure ends with ERR_BADFIRMWARE before anything is
                            // loaded.
                            if (!tester.StartBootstrapLoader("b", "ValdeVex", comPortString))
                            {


                                log.Info("Failed to start bootstrap loader, exiting.");
                                System.Console.WriteLine("Failed to start bootstrap loader, exiting.  Is the sensor open in another app?");
                                ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_BADFIRMWARE;
                                ChangeState(UpdaterState.CLEANUP);
                            }
                            else
                            {
                                log.Info("Bootstrap loader started...");


                                // Start time for measuring how long LoadFromStaged takes.
                                DateTime t01 = DateTime.Now;
                                System.Console.WriteLine("Updating firmware, do not disconnect...");

                                int result = 0;

                                // Loads the image prepared by Stage over the same port string.
                                success = loader.LoadFromStaged(comPortString, ref result);

                                // Elapsed time from the difference of the tick counts; 10,000
                                // ticks make one millisecond.
                                System.TimeSpan elapsedTimespan = new System.TimeSpan(System.DateTime.Now.Ticks) - new System.TimeSpan(t01.Ticks);
                                double elapsedTime_mS = elapsedTimespan.TotalMilliseconds;

                                if (success == false)
                                {
                                    System.Console.WriteLine("failed.");
                                    log.Info("Update to sensor at " + comPortString + " failed.");
                                    // A failed load also reports ERR_STAGING, the same code as a
                                    // failed Stage.
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_STAGING;
                                }
                                else
                                {
                                    System.Console.WriteLine("success.");

                                    log.Info("Firmware update succeeded.");
                                    ret = FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.UPDATE_COMPLETE;
                                }
                                log.Info("Elapsed time (mS) for firmware load is " + elapsedTime_mS.ToString());
                                System.Console.WriteLine("Elapsed time (mS) for firmware load is " + elapsedTime_mS.ToString());


                                // Two waits of about a second each follow a good load. Each loop
                                // sleeps 300 ms at a time until at least 1000 ms have passed, so
                                // it ends after four sleeps, about 1200 ms.
                                if (success == true)
                                {
                                    t01 = System.DateTime.Now;
                                    do
                                    {
                                        System.Threading.Thread.Sleep(300);
                                        elapsedTimespan = new System.TimeSpan(System.DateTime.Now.Ticks) - new System.TimeSpan(t01.Ticks);
                                        elapsedTime_mS = elapsedTimespan.TotalMilliseconds;
                                    } while (elapsedTime_mS < 1000);

                                    t01 = System.DateTime.Now;
                                    //Pause again to ensure sensor has come back online before serial connection is caused to be reset at Cleanup.
                                    do
                                    {
                                        System.Threading.Thread.Sleep(300);
                                        elapsedTimespan = new System.TimeSpan(System.DateTime.Now.Ticks) - new System.TimeSpan(t01.Ticks);
                                        elapsedTime_mS = elapsedTimespan.TotalMilliseconds;
                                    } while (elapsedTime_mS < 1000);                 
                                }

                                ChangeState(UpdaterState.CLEANUP);
                            }
                            break;
                        }
                        case UpdaterState.CLEANUP:

                            log.Info(ret.ToString() + " written to " + returnCodePath);

                            // The enum name, for example UPDATE_COMPLETE, becomes the whole
                            // content of the file and replaces anything already there.
                            File.WriteAllText(returnCodePath, ret.ToString());

                            ChangeState(UpdaterState.EXIT);
                            break;

                        case UpdaterState.EXIT:

                            return (int)ret;
                    }
                } while (updaterState != UpdaterState.EXIT);
            }
            catch (Exception ex)
            {
                // An exception from any state skips CLEANUP, so ReturnCode.txt is not written.
                // After the rethrow, CurrentDomainOnUnhandledException receives the exception.
                log.Info($"Exception was thrown: {ex.Message}");
                throw;
            }
            finally
            {
                // Runs on the way out of the try block, including the return after the loop, and
                // lets the loader release its resources if one was created.
                System.Console.Write("CleanUp...");

                if (loader != null)
                {
                    loader.CleanUp();
                }

                System.Console.WriteLine("Done.");

                System.Threading.Thread.Sleep(5);

                System.Console.WriteLine("Press enter to close...");
                // Blocks until Enter is pressed, so the process does not end, and Main does not
                // return its code, before then. With redirected input, ReadLine returns null at
                // end of input instead of waiting.
                System.Console.ReadLine();

                if (runningInstance != null)
                {
                    runningInstance.Kill();
                    runningInstance.Close();
                }
            }
            // Normal exit: CLEANUP sets EXIT, the do-while condition ends the loop, and the
            // finally block runs before this code is returned.
            return (int) ret;
        }

        /// <summary>
        /// The only place that writes updaterState; each change is echoed to the console and to the
        /// log.
        /// </summary>
        private static void ChangeState(UpdaterState newState)
        {
            System.Console.WriteLine("State change to " + newState.ToString());
            log.Info("-->State change to " + newState.ToString());
            updaterState = newState;
        }

        /// <summary>
        /// Returns ClickOnce activation data when network deployed, and otherwise the process
        /// command line with the executable path at index 0; Main shifts its argument index to
        /// match.
        /// </summary>
        private static string[] startUpParams()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                log.Info("Is network deployed");
                // ActivationData is null when the deployed app is started without activation data,
                // and Main handles that as a launch with no arguments.
                return AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData;
            }
            else
            {
                //There was a problem here because getCommandLineArgs[0] is the executable path itself.
                //This doesn't happen for ClickOnce because ActivationArguements leaves out the app itself as arg 0.
                log.Info("Not network deployed");
                return Environment.GetCommandLineArgs();
            }
        }

        private static bool CheckPrerequisites()
        {
            bool retVal = true;

            return retVal;
        }

        /// <summary>
        /// Last-resort handler. It logs the exception, shows a message box and ends the process
        /// with ERR_UNHANDLED_EXCEPTION as the exit code, without writing ReturnCode.txt.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error(e.ExceptionObject as Exception, "Exception occurred in application: {0}", new object[] { ((Exception)e.ExceptionObject).Message });
            log.Error(((Exception)e.ExceptionObject).StackTrace);
            string message = $"Sorry, something went wrong (unhandled exception).\r\n{((Exception)e.ExceptionObject).Message}\r\nPlease contact support.  Application will close.";
            log.Error("ERROR {0}: {1} " + Environment.NewLine + "Application has terminated in ", DateTimeOffset.Now, e.ExceptionObject);
            MessageBox.Show(message, "Unexpected Error");

            Environment.Exit((int)FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_UNHANDLED_EXCEPTION);
        }

        /// <summary>
        /// Same sequence for exceptions on a Windows Forms thread; the value passed to
        /// Environment.Exit becomes the process exit code.
        /// </summary>
        private static void ApplicationOnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Error(e.Exception, "Exception occurred in application: {0}", new object[] { e.Exception.Message });
            log.Error(e.Exception.StackTrace);
            string message = $"Sorry, something went wrong (onthread exception).\r\n{e.Exception.Message}\r\nPlease contact support.  Application will close.";
            System.Console.WriteLine("ERROR {0}: {1}", DateTimeOffset.Now, e.Exception);
            log.Error("ERROR {0}: {1}", DateTimeOffset.Now, e.Exception);
            MessageBox.Show(message, "Unexpected Error");

            Environment.Exit((int)FirmwareUpdater.FirmwareUpdater.UpdaterReturnCode.ERR_UNHANDLED_EXCEPTION);
        }

        /// <summary>
        /// Four-part ClickOnce version such as a.b.c.d, or an empty string when the app is not
        /// network deployed.
        /// </summary>
        public static string DeploymentVersion()
        {
            string retval = "";
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                retval += $"{ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(4)}";
            }
            return retval;
        }


        /// <summary>
        /// Always logs the data paths, and logs ClickOnce details when network deployed. Returns
        /// true only when the app is deployed and the update checks ran without an
        /// InvalidOperationException.
        /// </summary>
        static public bool LogCurrentDeployment()
        {
            bool retval = false;

            log.Info("Application.CommonDataPath = {0}", Application.CommonAppDataPath);
            log.Info("Application.LocalUserAppDataPath = {0}", Application.LocalUserAppDataPath);
            log.Info("Application.ProductVersion = {0}", Application.ProductVersion);
            log.Info("SpecialFolder.ApplicationData = {0}",
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            log.Info("SpecialFolder.LocalApplicationData = {0}",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

            if (ApplicationDeployment.IsNetworkDeployed)
            {
                try
                {
                    // UpdateIsAvailable queries the server, and CheckForDetailedUpdate below
                    // queries it again.
                    log.Info("this.IsUpdateAvailable():  " + (UpdateIsAvailable() ? "true" : "false"));

                    UpdateCheckInfo info = null;
                    info = ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate();
                    log.Info("UpdateCheckInfo.UpdateAvailable:  " + (info.UpdateAvailable ? "true" : "false"));
                    if (info.UpdateAvailable)
                    {
                        log.Info("AvailableVersion:  " + info.AvailableVersion.ToString());
                        log.Info("Update size:  " + info.UpdateSizeBytes.ToString());
                    }


                    ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
                    if (ad.IsFirstRun == false)
                    {
                        log.Info("CurrentDeployment.ActivationUri = {0}", ad.ActivationUri);
                        log.Info("CurrentDeployment.CurrentVersion = {0}", ad.CurrentVersion);
                        log.Info("CurrentDeployment.DataDirectory = {0}", ad.DataDirectory);
                        log.Info("CurrentDeployment.IsFirstRun = {0}", ad.IsFirstRun);
                        log.Info("CurrentDeployment.UpdateLocation = {0}", ad.UpdateLocation);
                        log.Info("CurrentDeployment.TimeOfLastUpdateCheck = {0}", ad.TimeOfLastUpdateCheck);
                        log.Info("CurrentDeployment.UpdatedVersion = {0}", ad.UpdatedVersion);
                    }

                    retval = true;
                }
                catch (InvalidOperationException ex)
                {
                    log.Info("Checking updates while update is in progress. " + ex.ToString());
                }
            }

            return retval;
        }

        /// <summary>
        /// Asks the deployment server whether a newer version exists; returns false without
        /// checking when the app is not network deployed.
        /// </summary>
        public static bool UpdateIsAvailable()
        {
            bool retval = false;

            if (ApplicationDeployment.IsNetworkDeployed)
            {

                retval = ApplicationDeployment.CurrentDeployment.CheckForUpdate();

            }
            return retval;
        }


        /// <summary>
        /// Checks for a new application version and, when one is found, downloads and installs it.
        /// Returns false when the app is not deployed, when no update exists, or when installation
        /// reports failure.
        /// </summary>
        public static bool Update()
        {
            bool retval = false;


            if (ApplicationDeployment.IsNetworkDeployed)
            {
                retval = ApplicationDeployment.CurrentDeployment.CheckForUpdate();
                if (retval)
                {
                    log.Info("Downloading and installing...");

                    ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
                    // Update runs synchronously; the installed version is used when the
                    // application next starts.
                    retval = ad.Update();

                    if (retval)
                    {
                        log.Info("Downloading and installing - success, updated version is " + ad.UpdatedVersion.ToString());
                    }
                    else
                    {
                        log.Info("Downloading and installing - fail");
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Scans for ZFM sensors through a config backed by ZfmSetup.ini in the local app data
        /// folder, and returns the first one found or null when there is none.
        /// </summary>
        private static ZfmSensor FirstZfmSensor()
        {
            ZfmSensor retVal = null;

            ValdeVexConfig config = new ValdeVexConfig("ZFM", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZfmSetup.ini");

            config.ScanForSensors("ZFM", true);
            var zfmSensors = config.ReadConfigZfm();

            if (zfmSensors.Count > 0)
            {
                retVal = zfmSensors[0];
            }


            return retVal;
        }
    }

}
