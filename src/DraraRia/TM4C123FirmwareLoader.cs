/*
 * Builds, stores and downloads firmware packages for a serial bootloader, either by running an
 * external loader executable or by speaking the bootloader's packet protocol over a UART.
 * CreatePackage gathers an image, optional password files, an entry point and version data into a
 * Package, and SerializePackage writes it as JSON; DeserializePackage reads it back or wraps a raw
 * .bin file. For a direct load, Stage deserializes the package and writes firmware.bin, then
 * LoadFromStaged pings the bootloader, streams the image through _updateFlash and SendCommand, and
 * resets the device. For the executable, Stage builds ArgsString and Load() launches the loader
 * with it. Calls on one instance share package, g_ucBuffer and msWaited, so Stage must run before
 * either load method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.IO.Ports;
using Slf;
using Newtonsoft.Json;

namespace DraraRia
{
    /// <summary>
    /// Holds per-load state, so one instance drives one staged load at a time; the mode is fixed at
    /// construction by the choice of constructor.
    /// </summary>
    public class TM4C123FirmwareLoader
    {
        /// <summary>
        /// One logger is shared by every instance and by the static package methods.
        /// </summary>
        private static ILogger log = LoggerService.GetLogger();

        /////////////////////////////////////////////
        // Publicly settable members
        /////////////////////////////////////////////
        public string FlashLoaderFolder { get; set; }
        public string ScriptFilePath { get; set; }
        public string FirmwarePath { get; set; }
        public string ComPortString { get; set; }
        /// <summary>
        /// Written by Stage and handed unchanged to the loader executable by Load().
        /// </summary>
        public string ArgsString { get; set; }
        /////////////////////////////////////////////

        /////////////////////////////////////////////
        // Publicly gettable
        /////////////////////////////////////////////
        public string EntryPoint;
        /// <summary>
        /// Copied from the deserialized package by Stage, so callers can read the version that is
        /// about to be loaded.
        /// </summary>
        public uint PackageVersionNumber;
        /////////////////////////////////////////////

        /////////////////////////////////////////////
        // Private members
        /////////////////////////////////////////////
        private string loaderExePath;
        /// <summary>
        /// firmwarePath, firmwareFolder and firmwareFilename are filled by ConfigureLoader from its
        /// argument.
        /// </summary>
        private string firmwarePath;
        private string firmwareFolder;
        private string firmwareFilename;
        private string loaderTempBinPath;   // Path to software .bin passed to Loader
        /// <summary>
        /// The staged image name is also the last command-line argument for the loader, which
        /// starts with the loader's folder as its working directory, so the bare name resolves
        /// there.
        /// </summary>
        const string loaderTempBinFile = "firmware.bin";
        const string scripterPwdFile = "pwd.txt";
        const string scripterPwdDefaultFile = "pass32_default.txt";
        const string scripterPwdWrongFile = "pass32_wrong.txt";
        /// <summary>
        /// Set by ConfigureLoader only when a non-empty password path names an existing file.
        /// </summary>
        private string passwordPath;
        /// <summary>
        /// Raw bytes read by ConfigureLoader, the same bytes it writes to loaderTempBinPath.
        /// </summary>
        private byte[] firmwareImage;
        private byte[] passwordBytes;
        /// <summary>
        /// Replaced by Stage with the deserialized package; LoadFromStaged reads
        /// package.FirmwareImage, which is null in this default instance, so calling it before
        /// Stage throws.
        /// </summary>
        private Package package = new Package();
        private string packageVersionString;
        /// <summary>
        /// Outgoing packet buffer: byte 0 is the command and the following bytes its arguments or
        /// data. LoadFromStaged and _updateFlash reuse it, so each packet overwrites only the bytes
        /// it needs. The largest packet built here is 61 bytes, one command byte plus a 60-byte
        /// data chunk.
        /// </summary>
        private byte[] g_ucBuffer = new byte[256];
        /////////////////////////////////////////////

        /////////////////////////////////////////////
        // Bootloader members
        /////////////////////////////////////////////
        const int COMMAND_PING =			0x20;
        /// <summary>
        /// Command bytes go in byte 0 of a packet; of the status codes, SendCommand compares the
        /// reply only against COMMAND_RET_SUCCESS.
        /// </summary>
        const int COMMAND_DOWNLOAD =		0x21;
        const int COMMAND_RUN =				0x22;
        const int COMMAND_GET_STATUS =		0x23;
        const int COMMAND_SEND_DATA =		0x24;
        const int COMMAND_RESET =			0x25;
        const int COMMAND_RET_SUCCESS =		0x40;
        const int COMMAND_RET_UNKNOWN_CMD =	0x41;
        const int COMMAND_RET_INVALID_CMD =	0x42;
        const int COMMAND_RET_INVALID_ADDR =0x43;
        const int COMMAND_RET_FLASH_FAIL =	0x44;
        const int COMMAND_ACK =				0xCC;
        const int COMMAND_NAK =				0x33;
        /// <summary>
        /// True only when the loader-folder constructor succeeds; it decides where ConfigureLoader
        /// places the staged image and whether Stage repoints FlashLoaderFolder.
        /// </summary>
        private bool useLoaderExe;
        SerialPort _serialPort;
        /// <summary>
        /// Passed by ref to each SendPacket call; LoadFromStaged logs its value after each ping
        /// attempt.
        /// </summary>
        double msWaited = 0;
        /////////////////////////////////////////////
        // Constructors
        /////////////////////////////////////////////
        public TM4C123FirmwareLoader(string _loaderFolder)
        {
            // Selects the executable mode; the loader must be present in the given folder or
            // construction fails.
            log.Info("Instantiating TM4C123FirmwareLoader using loader at " + _loaderFolder);
            try
            {
                // Helpers.VerifyPath receives loaderExePath by ref, and the failure message uses
                // whatever value it holds after the call.
                if (!Helpers.VerifyPath(_loaderFolder, "SFlash.exe", ref loaderExePath))
                {
                    throw new TM4C123FirmwareLoaderException(loaderExePath + " is not found");
                }
                this.FlashLoaderFolder = _loaderFolder;
                useLoaderExe = true;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Every failure here, including the not-found case just above, is logged and
                // rethrown wrapped, so callers get the original exception as InnerException.
                throw new TM4C123FirmwareLoaderException("Ex thrown in constructor: ", ex);
            }
        }

        /// <summary>
        /// Selects direct UART loading and leaves loaderExePath null, so the executable-based
        /// Load() and Load_SAVEME have no program to start.
        /// </summary>
        public TM4C123FirmwareLoader()
        {
            log.Info("Instantiating TM4C123FirmwareLoader ");
            useLoaderExe = false;
        }
        /// <summary>
        /// Verifies firmwarePath and passwordPath (optional).
        /// </summary>
        /// <param name="_firmwarePath"></param>
        /// <param name="_passwordPath"></param>
        /// <returns></returns>
        public string ConfigureLoader(string _firmwarePath, string _passwordPath = "")
        {
            // Checked before the try block, so a null argument reaches the caller as a
            // NullReferenceException rather than the wrapped exception below.
            if (_firmwarePath == null)
            {
                throw new NullReferenceException("ConfigureLoader invoked with argument _firmwarePath == null.");
            }
            try
            {
                // The FileInfo constructor rejects malformed path strings but not missing files; a
                // missing file surfaces later at ReadAllBytes.
                FileInfo v = new FileInfo(_firmwarePath);         // To raise Ex if invalid path.
                firmwarePath = _firmwarePath;
                log.Info("Firmware path:  " + firmwarePath);
                firmwareFolder = Path.GetDirectoryName(_firmwarePath);
                firmwareFilename = Path.GetFileName(_firmwarePath);

                // In exe mode the staged copy goes in the loader folder; otherwise it goes to a
                // Package subfolder beside the running assembly, for example <assembly
                // folder>\Package\firmware.bin.
                if (useLoaderExe)
                {
                    loaderTempBinPath = Path.Combine(this.FlashLoaderFolder, loaderTempBinFile);
                }
                else
                {
                    string pathExe = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    loaderTempBinPath = Path.Combine(pathExe, "Package", loaderTempBinFile);
                }
                log.Debug("Attempting to delete " + loaderTempBinPath);
                // Any previous staged copy is removed before the new image is read and written in
                // its place.
                if (File.Exists(loaderTempBinPath))
                {
                    File.Delete(loaderTempBinPath);
                }
                firmwareImage = File.ReadAllBytes(_firmwarePath);
                File.WriteAllBytes(loaderTempBinPath, firmwareImage);

                // Add support for providing a file containing the password.
                if (_passwordPath != "")
                {
                    // An empty string means no password; a non-empty path must exist, otherwise
                    // the throw is caught below and replaced with the generic message.
                    if (File.Exists(_passwordPath))
                    {
                        passwordPath = _passwordPath;
                    }
                    else
                    {
                        throw new TM4C123FirmwareLoaderException("Path to password file " + _passwordPath + " is invalid.");
                    };
                };

                 // Returns the current EntryPoint field, which this method does not assign; it
                 // stays null until Stage sets it to "0".
                 return EntryPoint;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // The full exception goes only to the log; the rethrown exception carries no
                // InnerException, so callers see just this message.
                throw new TM4C123FirmwareLoaderException("Problem configuring loader.");
            }
        }

        /// <summary>
        /// This creates a serialized package in the file and path provided.
        /// </summary>
        /// <param name="packageMetadata"></param>
        /// <param name="bAllowUpdateFromAnyVersion"></param>
        /// <param name="packagePath"></param>
        /// <returns></returns>
        public static bool CreatePackage(PackageMetadata packageMetadata, bool bAllowUpdateFromAnyVersion, string packagePath)
        {
            // A local package, independent of the instance field that Stage fills.
            Package package = new Package();
            // Companion password files are looked up under these fixed names in the same folder as
            // PackageMetadata.PasswordPath.
            string passwordWrongFile = "pass32_fr59xx_wrong.txt";
            string passwordDefaultFile = "pass32_fr59xx_default.txt";

            // Both paths must be non-null; empty strings pass these checks and are handled by the
            // != "" tests inside the try block.
            if (packageMetadata.FirmwarePath == null)
            {
                throw new NullReferenceException("Argument _firmwarePath == null.");
            }
            if (packageMetadata.PasswordPath == null)
            {
                throw new NullReferenceException("Argument packageMetadata.PasswordPath == null.");
            }
            try
            {
                FileInfo v = new FileInfo(packageMetadata.FirmwarePath);         // To raise Ex if invalid path.
                log.Info("Firmware path:  " + packageMetadata.FirmwarePath);

                string firmwareFolder = Path.GetDirectoryName(packageMetadata.FirmwarePath);
                string firmwareFilename = Path.GetFileName(packageMetadata.FirmwarePath);
                // Add support for providing a file containing the password.
                if (packageMetadata.FirmwarePath != "")
                {
                    if (File.Exists(packageMetadata.FirmwarePath))
                    {
                        string fw = File.ReadAllText(packageMetadata.FirmwarePath);
                        package.FirmwareImage = File.ReadAllBytes(packageMetadata.FirmwarePath);
                    }
                    else
                    {
                        throw new TM4C123FirmwareLoaderException("Path to firmware file " + packageMetadata.FirmwarePath + " is invalid.");
                    };
                };
                // The entry point comes from an Msp430Firmware built on the firmware path; a null
                // entry point aborts packaging.
                Msp430Firmware fwReader = new Msp430Firmware(packageMetadata.FirmwarePath);
                if (fwReader.EntryPoint == null)
                {
                    throw new TM4C123FirmwareLoaderException("Firmware entry point is null, possible invalid firmware image.");
                }
                package.EntryPoint = fwReader.EntryPoint;
                log.Info("Firmware entry point from file:  " + fwReader.EntryPoint);



                // Add support for providing a file containing the password.
                if (packageMetadata.PasswordPath != "")
                {
                    // When a password path is given, both companion files must also exist in its
                    // folder, otherwise ReadAllBytes throws and the whole package fails.
                    if (File.Exists(packageMetadata.PasswordPath))
                    {
                        string pw = File.ReadAllText(packageMetadata.PasswordPath);
                        package.Password = File.ReadAllBytes(packageMetadata.PasswordPath);

                        string pwPathFolder = Path.GetDirectoryName(packageMetadata.PasswordPath);
                        string pwDefaultPath = Path.Combine(pwPathFolder, passwordDefaultFile);
                        package.PasswordDefault = File.ReadAllBytes(pwDefaultPath);
                        string pwWrongPath = Path.Combine(pwPathFolder, passwordWrongFile);
                        package.PasswordWrong = File.ReadAllBytes(pwWrongPath);
                    }
                    else
                    {
                        throw new TM4C123FirmwareLoaderException("Path to password file " + packageMetadata.PasswordPath + " is invalid.");
                    };
                };

                package.bAllowUpdateFromAnyVersion = bAllowUpdateFromAnyVersion;
                package.UpdateFromFirmwareVersionNumber = packageMetadata.VersionNumberOfBase;
                package.FirmwareVersionNumber = packageMetadata.FirmwareVersionNumber;
                package.SensorDescriptionList = packageMetadata.TargetSensorDescriptionList;
                     
                // Metadata fields are mapped onto Package names, for example VersionNumberOfBase
                // becomes UpdateFromFirmwareVersionNumber; any failure while serializing is caught
                // below and rethrown with the generic message.
                return SerializePackage(package, packagePath);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw new TM4C123FirmwareLoaderException("Problem creating package.");
            }
        }

        /// <summary>
        /// Returns true or throws: bPackageOK is set just before the return, and the catch block
        /// only rethrows.
        /// </summary>
        public static bool SerializePackage(Package _package, string _packagePath)
        {
            bool bPackageOK = false;
            // Serialize entire package
            try
            {
                // TypeNameHandling.Auto adds type names only where a value's runtime type differs
                // from its declared type; Json.NET writes the byte arrays as base64 strings.
                string serializedPackage = Newtonsoft.Json.JsonConvert.SerializeObject(_package, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
                File.WriteAllText(_packagePath, serializedPackage);
                bPackageOK = true;
            }
            catch
            {
                throw;
            }
            return bPackageOK;
        }

        /// <summary>
        /// A .bin file becomes a package whose only set field is FirmwareImage; any other extension
        /// is parsed as JSON.
        /// </summary>
        public static Package DeserializePackage (string _packagePath)
        {
            Package package = new Package();
            try
            {
                // The comparison is case-sensitive, so a file named FW.BIN takes the JSON branch.
                if (Path.GetExtension(_packagePath) == ".bin")
                {
                    package.FirmwareImage = File.ReadAllBytes(_packagePath);
                }
                else
                {
                    package = JsonConvert.DeserializeObject<Package>(File.ReadAllText(_packagePath), new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None });

                }
                return package;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Load firmware using the loader exe.
        /// </summary>
        /// <param name="comPortString"></param>
        /// <returns></returns>
        public bool Load_SAVEME(string comPortString)
        {
            // Runs the loader executable in one call, with a 30 s limit and output capture.
            bool loadedOK = false;

            log.Info("Firmware load started on " + comPortString);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = loaderExePath;
            // Keeps only the digits of the port name, so "COM12" becomes "12" for the -c argument.
            string delimitedPortNumber = new string(comPortString.Where(char.IsDigit).ToArray());
            startInfo.Arguments = "-d -b 115200 -c " + delimitedPortNumber + " firmware.bin";
            startInfo.WorkingDirectory = Path.GetDirectoryName(loaderExePath);

            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardInput = true;

            DateTime dt = DateTime.Now;
            double dblMSTaken;
            using (Process loaderProcess = Process.Start(startInfo))
            {
                // Standard output is read asynchronously before waiting, so the child cannot block
                // on a full output pipe while this thread waits for it to exit.
                var output = loaderProcess.StandardOutput.ReadToEndAsync();
                loaderProcess.WaitForExit(30000);
                                                  // Display current status.
                if (!loaderProcess.HasExited)
                {
                    // Refresh updates the cached process state before Responding is read.
                    loaderProcess.Refresh();       // Update status stuff .. it is static, snapshot
                    if (loaderProcess.Responding)
                    {
                        Console.WriteLine("Status = Running");
                    }
                    else
                    {
                        Console.WriteLine("Status = Not Responding");
                        loaderProcess.Kill();
                    }
                }

                // Elapsed milliseconds since command issue.
                dblMSTaken = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(dt.Ticks)).TotalMilliseconds;
                string exeOutputString = string.Empty;
                // Success needs an exit with code 0; the staged firmware.bin in the loader folder
                // is deleted whether or not the load succeeded.
                if (loaderProcess.HasExited)
                {
                    if (loaderProcess.ExitCode == 0)
                    {
                        loadedOK = true;
                    }
                    if (File.Exists(System.IO.Path.Combine(FlashLoaderFolder, loaderTempBinFile)))
                    {
                        File.Delete(System.IO.Path.Combine(FlashLoaderFolder, loaderTempBinFile));
                    }
                }
                else
                {
                    // Kill is asynchronous, so the loop polls every 5 ms until the process has
                    // exited before its output is read.
                    log.Info("loaderProcess timed out without exiting and was killed");
                    loaderProcess.Kill();
                    while (!loaderProcess.HasExited)
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                    exeOutputString = output.Result;
                    log.Error("Loader process timed out.");
                    log.Info("Process output:  ");
                    log.Info(exeOutputString);
                    if (File.Exists(System.IO.Path.Combine(FlashLoaderFolder, loaderTempBinFile)))
                    {
                        File.Delete(System.IO.Path.Combine(FlashLoaderFolder, loaderTempBinFile));
                    }
                }

                // Flush standard output pipe from the loader
                dt = DateTime.Now;
                // Spins the CPU for 500 ms, overwriting dblMSTaken, before reading the captured
                // output.
                do
                {
                    dblMSTaken = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(dt.Ticks)).TotalMilliseconds;
                } while (dblMSTaken < 500); // Yield time for flush logging output.
                // Result blocks until the child's standard output stream has closed.
                exeOutputString = output.Result;
                log.Info("loaderProcess returned: ");
                if (exeOutputString != "")
                {
                    log.Info(exeOutputString);
                }
                else
                {
                    log.Info("nothing!");
                }

            }
            log.Info("Elapsed time (mS) for firmware load is " + dblMSTaken.ToString());
            return loadedOK;
        }
        /// <summary>
        /// Logs the port and extracts its digits, then returns false without loading anything.
        /// </summary>
        public bool Load(string comPortString)
        {
            bool loadedOK = false;

            log.Info("Firmware load started on " + comPortString);

            string delimitedPortNumber = new string(comPortString.Where(char.IsDigit).ToArray());

            return loadedOK;
        }
        /// <summary>
        /// Stages bin file and command-line arguments to support later invocation of the loader exe.
        /// </summary>
        /// <param name="comPortString"></param>
        /// <returns></returns>
        public bool Stage(string comPortString, string packagePath, bool usePackagePassword)
        {
            // The package path may be JSON or a raw .bin; either way package and
            // PackageVersionNumber are replaced.
            try
            {
                package = DeserializePackage(packagePath);

                PackageVersionNumber = package.FirmwareVersionNumber;

                if (!useLoaderExe)
                {
                    // In UART mode the staging folder becomes the package's own folder, so
                    // firmware.bin is written beside the package.
                    FlashLoaderFolder = Path.GetDirectoryName(packagePath);
                }

                // A false result means the freshly written file is still reported in use; Stage
                // then returns false and leaves ArgsString unchanged.
                if (!_writeBinFile(package.FirmwareImage))
                {
                    log.Error("Failed to write firmware image .bin file.");
                    return false;
                }
                string delimitedPortNumber = new string(comPortString.Where(char.IsDigit).ToArray());
                // Same argument layout as Load_SAVEME, for example "-d -b 115200 -c  12
                // firmware.bin" for COM12.
                ArgsString = "-d -b 115200 -c  " + delimitedPortNumber + " " + loaderTempBinFile;
                EntryPoint = "0";
                return true;

            }
            catch (Exception ex)
            {
                log.Error("Staging failed:  " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Cleanup after firmware download, deletes staging files etc.
        /// </summary>
        /// <returns></returns>
        public bool CleanUp()
        {
            try
            {
                // Targets loaderTempBinPath, the path chosen by ConfigureLoader; if
                // ConfigureLoader never ran the path is null, File.Exists returns false and
                // nothing is deleted.
                if (File.Exists(loaderTempBinPath))
                {
                    log.Info("Deleting " + loaderTempBinPath);
                    File.Delete(loaderTempBinPath);
                }
                return true;

            }
            catch (Exception ex)
            {
                log.Error("Cleanup after firmware load failed:  " + ex.Message);
                throw;
            }
        }

        private bool _writeBinFile(byte[] firmwareImage)
        {
            try
            {
                // Writes into whatever FlashLoaderFolder holds at call time, which Stage may have
                // just changed.
                string pathBin = System.IO.Path.Combine(FlashLoaderFolder, loaderTempBinFile);
                log.Info("Writing file in _writeTxtFile():  " + pathBin);
                File.WriteAllBytes(pathBin, firmwareImage);

                // Returns the negation of Helpers.FileIsInUse for the new file; write errors are
                // logged and rethrown instead.
                return !Helpers.FileIsInUse(pathBin);
            }
            catch (Exception ex)
            {
                log.Error("Failed writing .txt file during staging:  " + ex.Message);
                throw;
            }
        }

        private bool _writePwdFile (byte[] pwd, string fileName)
        {
            try
            {
                string path = System.IO.Path.Combine(FlashLoaderFolder, fileName);
                log.Info("Writing file in _writePwdFile():  " + path);
                File.WriteAllBytes(path, pwd);

                // Same contract as _writeBinFile: true when the written file is not reported in
                // use, and exceptions propagate.
                return !Helpers.FileIsInUse(path);
            }
            catch (Exception ex)
            {
                log.Error("Failed writing password file during staging:  " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Talks to the bootloader directly over the UART: ping with retries, download the staged
        /// image at address 0, then reset. attempts reports how many open-and-ping rounds ran.
        /// </summary>
        public bool LoadFromStaged(string comPortString, ref int attempts)
        {
            bool bSuccess = false;
            UInt32 SERIAL_BIT_RATE = 115200;

            log.Info("Firmware load starting on " + comPortString);

            DateTime dt = DateTime.Now;

            // The loop runs while whileCounter <= 2, so up to three rounds: failures at counters
            // 0, 1 and 2 end with whileCounter 3 and attempts 3.
            int Max_Load_Attempts = 2;
            attempts = 0;
            int whileCounter = 0;
            do
            {
                attempts++;
                // A port that fails to open ends the method at once with no retry, leaving
                // attempts at the current round.
                if (!UartMembers.OpenUART(ref comPortString, SERIAL_BIT_RATE))
                {
                    log.Info("Failed to open serial port.  Is it open in another app?");
                    bSuccess = false;
                    return bSuccess;
                }
                log.Info("Serial port " + comPortString + " opened for loading.");

                g_ucBuffer[0] = COMMAND_PING;
                // A one-byte PING packet; on success the port stays open for the download that
                // follows.
                if (!TM4C123PacketHandler.SendPacket(ref g_ucBuffer, 1, true, ref msWaited))
                {
                    bSuccess = false;
                    UartMembers.CloseUART();
                    log.Info("On-chip bootloader failed to respond before loading.");
                    // With Max_Load_Attempts 2 this holds only after the first failed ping, so the
                    // retry notice is printed once.
                    if (whileCounter < Max_Load_Attempts - 1)
                    {
                        Console.WriteLine("On-chip bootloader failed to respond before loading, ..retrying.");
                    }
                }
                else
                bSuccess = true;
                log.Info("Waited " + msWaited);
                whileCounter++;
            } while (whileCounter <= Max_Load_Attempts && !bSuccess);

            if (!bSuccess)
            {
                return bSuccess;
            }
            // The whole image is sent from offset 0 to device address 0; on failure the port is
            // closed here because _updateFlash does not close it.
            if (!_updateFlash(ref package.FirmwareImage, (uint)package.FirmwareImage.Length, 0))
            {
                bSuccess = false;
                UartMembers.CloseUART();
                return bSuccess;
            }

            // 0xFFFFFFFF marks no run address; in that case the else branch resets the device
            // instead of sending RUN.
            uint ulRunAddress = 0xFFFFFFFF;

            if (ulRunAddress != 0xFFFFFFFF)
            {
                g_ucBuffer[0] = COMMAND_RUN;
                // RUN carries its address big-endian in bytes 1 to 4.
                g_ucBuffer[1] = (byte)(ulRunAddress >> 24);
                g_ucBuffer[2] = (byte)(ulRunAddress >> 16);
                g_ucBuffer[3] = (byte)(ulRunAddress >> 8);
                g_ucBuffer[4] = (byte)ulRunAddress;
                if (!TM4C123PacketHandler.SendPacket(ref g_ucBuffer, 5, true, ref msWaited))
                {
                    bSuccess = false;
                }
            }
            else
            {
                g_ucBuffer[0] = COMMAND_RESET;
                // Reset is sent with the third argument false, and its result is not checked.
                TM4C123PacketHandler.SendPacket(ref g_ucBuffer, 1, false, ref msWaited);
            }
            log.Info("Successfully downloaded to device.");
            bSuccess = true;
            UartMembers.CloseUART();
            return (bSuccess);
        }
            /// <summary>
            /// Issues command line to loader folder to run and load to the currently-staged target.
            /// </summary>
            /// <returns></returns>
            public bool Load()
        {
            // Starts the loader with the ArgsString prepared by Stage; it needs loaderExePath,
            // which only the loader-folder constructor sets.
            bool loadedOK = false;
            ProcessStartInfo loaderProcessStartInfo = new ProcessStartInfo();
            loaderProcessStartInfo.FileName = loaderExePath;
            loaderProcessStartInfo.Arguments = ArgsString;
            loaderProcessStartInfo.WorkingDirectory = Path.GetDirectoryName(loaderExePath);
            loaderProcessStartInfo.UseShellExecute = false;
            loaderProcessStartInfo.RedirectStandardOutput = true;
            loaderProcessStartInfo.RedirectStandardInput = true;

            log.Info("Firmware load started.");

            Process loaderProcess = Process.Start(loaderProcessStartInfo);

            string exeOutputString = string.Empty;
            // Output is read asynchronously before WaitForExit, so the loader cannot stall writing
            // to a full pipe.
            var output = loaderProcess.StandardOutput.ReadToEndAsync();
            bool processCompleted = loaderProcess.WaitForExit(30000); // Stop waiting after 30sec, should be ample
            if (!processCompleted)
            {
                log.Info("loaderProcess timed out without exiting and was killed");
                loaderProcess.Kill();
                // Waiting after Kill makes ExitCode readable, because the property throws while
                // the process is still running.
                loaderProcess.WaitForExit();
            }
            var exitCode = loaderProcess.ExitCode;
            exeOutputString = output.Result;
            loaderProcess.Dispose();

            // Success depends only on a zero exit code.
            if (exitCode == 0)
            {
                log.Info("Firmware load successful.");
                loadedOK = true;
            }
            else
            {
                log.Info("Firmware load failed.");
            }
            return loadedOK;
        }


        //-----------------------------------------------------------------------------
        // Generic Initialization/Communication Routine
        //-----------------------------------------------------------------------------
        private bool SendCommand(ref byte[] command, uint ucSize)
        {
            // One bootloader transaction: send the command packet, send GET_STATUS, read a
            // one-byte reply and require COMMAND_RET_SUCCESS. Any step failing returns false after
            // logging.
            byte status;
            byte[] ucBufferTemp = new byte[256];
            //
            // Send the command
            //
            if (!TM4C123PacketHandler.SendPacket(ref command, ucSize, true, ref msWaited))
            {
                //
                // Record the error
                //
                log.Info("Bootloader send command failed");
                //
                // Return the error to the caller
                //
                return false;
            }
            //
            // Get the status.
            //
            ucBufferTemp[0] = COMMAND_GET_STATUS;
            // GET_STATUS uses a separate buffer, so the caller's command bytes stay intact and
            // command[0] can still be logged below.
            if (!TM4C123PacketHandler.SendPacket(ref ucBufferTemp, 1, true, ref msWaited))
            {
                //
                // Record the error
                //
                log.Info("Bootloader GetStatus failed");

                //
                // Return the error to the caller
                //
                return false;
            }
            //
            // Verify there is a response packet.
            //
            ucSize = 1;
            // ucSize is reset to 1 because only the status byte is expected in the reply.
            if (!TM4C123PacketHandler.GetPacket(ref ucBufferTemp, ref ucSize))
            {
                //
                // Record the error
                //
                log.Info("Read failed in GetPacket.");

                //
                // Return the error to the caller
                //
                return false;
            }
            //
            // Verify the response command byte (i.e. response code).
            //
            status = ucBufferTemp[0];
            // Any other code fails the command; both bytes are logged in decimal, so a failed
            // DOWNLOAD (0x21) with INVALID_ADDR (0x43) logs as command 33, status 67.
            if (status != COMMAND_RET_SUCCESS)
            {
                //
                // Record the error
                //
                log.Info("Bootloader command " + command[0] + " failed, bootloader status returned is " + status);

                //
                // Return the error to the caller
                //
                return false;
            }
            //
            // Return success to the caller.
            //
            return true;
        }

        /// <summary>
        /// Sends DOWNLOAD with start address and total length, then the image in 60-byte SEND_DATA
        /// chunks, each confirmed through SendCommand. Returns false at the first rejected packet.
        /// </summary>
        private bool _updateFlash(ref byte[] allBytes, uint ulTransferLength, uint ulAddress)
        {
            uint ulSendAmt = 0;

            uint ulOffset;

            // Chunk size; each data packet is this plus the command byte, 61 bytes.
            uint SEND_DATA_SZ_BYTES = 60;

            //
            // Set the starting location.
            //
            ulSendAmt = ulAddress;

            //
            // Send the transfer command.
            //
            uint ulByteSize = ulTransferLength;

            g_ucBuffer[0] = COMMAND_DOWNLOAD;
            // Address and length are packed big-endian: address 0 with length 0x1234 gives bytes 1
            // to 8 as 00 00 00 00 00 00 12 34.
            g_ucBuffer[1] = (byte)(ulSendAmt >> 24);
            g_ucBuffer[2] = (byte)(ulSendAmt >> 16);
            g_ucBuffer[3] = (byte)(ulSendAmt >> 8);
            g_ucBuffer[4] = (byte)ulSendAmt;
            g_ucBuffer[5] = (byte)(ulTransferLength >> 24);
            g_ucBuffer[6] = (byte)(ulTransferLength >> 16);
            g_ucBuffer[7] = (byte)(ulTransferLength >> 8);
            g_ucBuffer[8] = (byte)ulTransferLength;
            // Sent through SendCommand, so the bootloader's status is checked before any data goes
            // out.
            if (!this.SendCommand(ref g_ucBuffer, 9))
            {
                //
                // Return an error to the caller.
                //
                log.Info("Bootloader download command failed.  ");
                return false;
            }
            //
            // Send the data packets, starting at offset 0.
            //
            ulOffset = 0;

            log.Info("_updateFlash() transferring " + ulTransferLength + " bytes.");
            log.Info("_updateFlash() transfer buffer size is " + SEND_DATA_SZ_BYTES);

            // Trace for 130 bytes: chunks of 60, 60 and 10 leave 70, 10 and 0 remaining, giving
            // packets of 61, 61 and 11 bytes. For 120 bytes the second full chunk brings the
            // remainder to 0 and the loop ends after two packets.
            do
            {
                //
                // Assign the command type.
                //
                g_ucBuffer[0] = COMMAND_SEND_DATA;

                //
                // See if this is the last packet.
                //
                uint ulSize;
                // A remainder of exactly 60 takes this branch and reaches 0, so no empty trailing
                // packet is sent.
                if (ulTransferLength >= SEND_DATA_SZ_BYTES)
                {
                    //
                    // Copy the data into the local buffer.
                    //
                    Buffer.BlockCopy(allBytes, (int)ulOffset, g_ucBuffer, 1, (int)SEND_DATA_SZ_BYTES);
                    //
                    // Account for the data that was copied out of the original
                    // buffer.
                    //
                    ulOffset += SEND_DATA_SZ_BYTES;
                    ulTransferLength -= SEND_DATA_SZ_BYTES;
                    //
                    // Determine the length of data to send to the boot loader.
                    // This is one greater than the number of data bytes because
                    // of the command byte.
                    //
                    ulSize = SEND_DATA_SZ_BYTES + 1;
                }
                else
                {
                    //
                    // Copy the data into the local buffer.
                    //
                    Buffer.BlockCopy(allBytes, (int)ulOffset, g_ucBuffer, 1, (int)ulTransferLength);
                    //
                    // Account for the data that was copied out of the original
                    // buffer.
                    //
                    ulOffset += ulTransferLength;
                    //
                    // Determine the length of data to send to the boot loader.
                    // This is one greater than the number of data bytes because
                    // of the command byte.
                    //
                    ulSize = ulTransferLength + 1;

                    //
                    // Reduce the transfer length to zero.  This is done since
                    // the transfer length of the last packet might only be
                    // partially filled (meaning that the transfer length was
                    // not decremented to zero by the subtraction above).
                    //
                    ulTransferLength = 0;
                }

                // ulByteSize holds the remainder at the last progress print; a print needs more
                // than 1000 bytes sent since then, which takes 17 chunks (1020 bytes), because 16
                // chunks are only 960.
                if (ulByteSize - ulTransferLength > 1000)
                {
                    Console.WriteLine("\tbytes remaining: " + ulTransferLength);
                    ulByteSize = ulTransferLength;
                }

                //
                // Send the packet to the device.
                //
                if (!SendCommand(ref g_ucBuffer, ulSize))
                {
                    //
                    // Return an error to the caller.
                    //
                    log.Error("SendCommand() failed in _updateFlash()");
                    return false;
                }
            }
            while (ulTransferLength > 0);

            return true;
        }     

    }
    /// <summary>
    /// Each constructor logs at creation time, so an error entry is written even if the exception
    /// is never thrown.
    /// </summary>
    public class FirmwareLoaderException : Exception
    {
        private static ILogger log = LoggerService.GetLogger();

        public FirmwareLoaderException()
        {
            log.Error("Exception: FirmwareLoader");
        }
        public FirmwareLoaderException(string message)
            : base(message)
        {
            log.Error("Exception: FirmwareLoaderException:  " + message);
        }
        public FirmwareLoaderException(string message, Exception inner)
            : base(message, inner)
        {
            // The inner exception is passed to the logger alongside the message.
            log.Error(inner, "Exception: FirmwareLoaderException:  " + message);
        }
    }

    /// <summary>
    /// Input to CreatePackage, which copies its fields onto Package under different names.
    /// </summary>
    public class PackageMetadata
    {
        public string FirmwarePath;
        public UInt32 FirmwareVersionNumber;
        /// <summary>
        /// CreatePackage finds the companion password files by fixed names in PasswordPath's
        /// folder.
        /// </summary>
        public string PasswordPath;
        public string PasswordWrongPath;
        public string PasswordDefaultPath;
        public UInt32 VersionNumberOfBase;
        public List<String> TargetSensorDescriptionList;
    }
    /// <summary>
    /// Serialized as JSON by SerializePackage, with public fields and properties both written and
    /// the byte arrays as base64; a package read from a .bin file has only FirmwareImage set.
    /// </summary>
    public class Package
    {
        public Byte[] FirmwareImage;
        public Byte[] Password;
        public Byte[] PasswordWrong;
        public Byte[] PasswordDefault;
        /// <summary>
        /// CreatePackage fills this from the firmware file; Stage sets the loader's own EntryPoint
        /// field instead.
        /// </summary>
        public string EntryPoint;
        public UInt32 UpdateFromFirmwareVersionNumber { get; set; }
        public UInt32 FirmwareVersionNumber;
        public List<String> SensorDescriptionList { get; set; }
        public Boolean bAllowUpdateFromAnyVersion { get; set; }
    }
}
