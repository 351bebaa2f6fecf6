/*
 * Runs an external BSL-scripter executable to load firmware onto a device over a COM port. In one
 * path, ConfigureLoader copies the image beside the tool and reads its entry point, then
 * Load(comPortString) writes a script and runs it. In the other, CreatePackage bundles image,
 * entry point, passwords and version data into JSON, Stage unpacks that into files and a script,
 * and LoadFromStaged runs the tool. Every run uses the scripter folder as scratch space and counts
 * as successful only if the console output contains SET_PC. CleanUp deletes the scratch files and
 * log files there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Newtonsoft.Json;

namespace DraraRia
{
    public class FirmwareLoader
    {
        private static Slf.ILogger log = Slf.LoggerService.GetLogger();
        /// <summary>
        /// Entry point text, taken from the image by ConfigureLoader or from the package by Stage;
        /// PrepareScriptFile writes it after SET_PC, and it stays null until one of those runs.
        /// </summary>
        public string EntryPoint;
        /// <summary>
        /// Replaced by each Stage call with the deserialized package; the static CreatePackage
        /// builds its own local instead.
        /// </summary>
        private Package package = new Package(); 
        public uint PackageVersionNumber;

        public string BslScripterFolder { get; set; }

        /// <summary>
        /// Full path of BSL-scripter.exe, resolved by the constructors; every run starts this file
        /// and uses its directory as the working directory.
        /// </summary>
        private string bslScripterPath;

        private string scriptPath;
        private string scriptFolder;
        public string ScriptFilePath { get; set; }
   
        private string firmwarePath;
        public string FirmwarePath { get; set; }
        private string firmwareFolder;
        private string firmwareFilename;

        /// <summary>
        /// Chooses the script's password lines: null or empty sends the wrong-then-default pair,
        /// anything else follows RX_PASSWORD as written. ConfigureLoader sets it to a caller's
        /// path; Stage sets the bare pwd.txt name or clears it.
        /// </summary>
        private string passwordPath;
        private byte[] firmwareImage;
        private byte[] passwordBytes;

        /// <summary>
        /// These names must agree with the script text: firmware.txt with the RX_DATA_BLOCK line,
        /// and the default and wrong names with the two RX_PASSWORD lines written when no password
        /// path is set.
        /// </summary>
        private const string scripterTxtFile = "firmware.txt";
        private const string scripterPwdFile = "pwd.txt";
        private const string scripterPwdDefaultFile = "pass32_default.txt";
        private const string scripterPwdWrongFile = "pass32_wrong.txt";
        /// <summary>
        /// PrepareScriptFile writes this name inside the scripter folder; the two-argument
        /// constructor swaps in the given script's file name, so a file of that name in the
        /// scripter folder is what gets overwritten.
        /// </summary>
        private string scriptFileName = "bslScript.txt";
        private string packageVersionString;

        public string ComPortString { get; set; }
        public string ArgsString { get; set; }

        /// <summary>
        /// Leaves bslScripterPath null, and nothing else assigns it, so the methods that start the
        /// tool can't run on an instance built this way.
        /// </summary>
        public FirmwareLoader()
        {
        }

        /// <summary>
        /// Fails when BSL-scripter.exe is absent from the folder. Every failure here, including the
        /// not-found one, is logged and rewrapped, so the caller sees a FirmwareLoaderException
        /// whose inner exception holds the detail.
        /// </summary>
        public FirmwareLoader(string _bslScripterFolder)
        {
            log.Info("Instantiating FirmwareLoader using Bsl-Scripter at " + _bslScripterFolder);
            try
            {
                // VerifyPath fills in the full path even when it returns false, so the message
                // names the exact file that was looked for.
                if (!Helpers.VerifyPath(_bslScripterFolder, "BSL-scripter.exe", ref bslScripterPath))
                {
                    throw new FirmwareLoaderException(bslScripterPath + " is not found");
                }
                BslScripterFolder = _bslScripterFolder;
            }

            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw new FirmwareLoaderException("Ex thrown in constructor: ", ex);
            }
        }


        /// <summary>
        /// Performs the same tool check as the one-argument form but without wrapping, so the
        /// not-found exception reaches the caller directly. The script path is not checked for
        /// existence; it only becomes ArgsString for the parameterless Load.
        /// </summary>
        public FirmwareLoader(string _scriptPath, string _bslScripterFolder)
        {
            log.Info("Instantiating FirmwareLoader using Bsl-Scripter at " + _bslScripterFolder);
            if (!Helpers.VerifyPath(_bslScripterFolder, "BSL-scripter.exe", ref bslScripterPath))
            {
                throw new FirmwareLoaderException(bslScripterPath + " is not found");
            }

            log.Info("FirmwareLoader script " + _scriptPath);
            // new FileInfo throws for a null, empty or malformed path but not for a missing file,
            // so this checks only path syntax.
            FileInfo f = new FileInfo(_scriptPath);
            scriptPath = _scriptPath;
            scriptFolder = Path.GetDirectoryName(_scriptPath);
            scriptFileName = Path.GetFileName(_scriptPath);

            BslScripterFolder = _bslScripterFolder;
            ArgsString = _scriptPath;
        }

        /// <summary>
        /// Prepares a direct load: reads the entry point through Msp430Firmware, overwrites
        /// firmware.txt in the scripter folder with a byte copy of the image, records an optional
        /// password file and returns the entry point. BslScripterFolder must be set first. Inside
        /// the try, every failure, its own FirmwareLoaderExceptions included, ends as one generic
        /// FirmwareLoaderException with the detail only in the log.
        /// </summary>
        public string ConfigureLoader(string _firmwarePath, string _passwordPath = "")
        {
            if (_firmwarePath == null)
            {
                throw new System.NullReferenceException("ConfigureLoader invoked with argument _firmwarePath == null.");
            }

            try
            {
                FileInfo f = new FileInfo(_firmwarePath);
                firmwarePath = _firmwarePath;
                log.Info("Firmware path:  " + firmwarePath);
                firmwareFolder = Path.GetDirectoryName(_firmwarePath);
                firmwareFilename = Path.GetFileName(_firmwarePath);
                Msp430Firmware firmware = new Msp430Firmware(_firmwarePath);
                EntryPoint = firmware.EntryPoint;//get entry point from firmware file
                if (EntryPoint == null)
                {
                    throw new FirmwareLoaderException("Firmware entry point is null, possible invalid firmware image.");
                }
                
                log.Info("Firmware entry point from file:  " + EntryPoint);

                string targetPath = Path.Combine(BslScripterFolder, scripterTxtFile);
                log.Debug("Attempting to delete " + targetPath);
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                firmwareImage = File.ReadAllBytes(_firmwarePath);
                File.WriteAllBytes(targetPath, firmwareImage);
                // The default empty string leaves passwordPath at its earlier value, null on a
                // fresh instance, which selects the wrong-then-default lines. A null argument
                // fails here, because File.Exists(null) is false.
                if (_passwordPath != "")
                {
                    if (File.Exists(_passwordPath))
                    {
                        passwordPath = _passwordPath;
                    }
                    else
                    {
                        throw new FirmwareLoaderException("Path to password file " + _passwordPath + " is invalid.");
                    }
                }

                return EntryPoint;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw new FirmwareLoaderException("Problem configuring loader.");
            }
        }

        //creating a package derived from metadata in the device description file (App.Config)
        public static bool CreatePackage(PackageMetadata packageMetadata, bool bAllowUpdateFromAnyVersion, 
            string packagePath)
        {
            // The package holds the password, default and wrong images. The latter two are read
            // from fixed-name files next to the password file, and if either is missing the whole
            // call fails. Returns SerializePackage's result, or throws FirmwareLoaderException with
            // details only in the log.
            Package package = new Package();
            // These files are looked up in the password file's folder; Stage later writes their
            // bytes under the different names pass32_wrong.txt and pass32_default.txt that the
            // script expects.
            string passwordPathWrong = "pass32_fr59xx_wrong.txt";
            string passwordPathDefault = "pass32_fr59xx_default.txt";

            //Checking arguments

            if (packageMetadata.FirmwarePath == null)
            {
                // Both null checks sit outside the try, so they reach the caller unwrapped; an
                // empty string gets past them.
                throw new System.NullReferenceException("Argument _firmwarePath == null.");
            }

            if (packageMetadata.PasswordPath == null)
            {
                throw new System.NullReferenceException("Argument packageMetadata.PasswordPath == null.");
            }

            try
            {
                // new FileInfo rejects an empty or malformed path, so such input ends in the
                // generic exception from the catch below.
                FileInfo f = new FileInfo(packageMetadata.FirmwarePath);
                log.Info("Firmware path:  " + packageMetadata.FirmwarePath);
                string firmwareFolder = Path.GetDirectoryName(packageMetadata.FirmwarePath);
                string firmwareFilename = Path.GetFileName(packageMetadata.FirmwarePath);

                if (packageMetadata.FirmwarePath != "")
                {
                    if (File.Exists(packageMetadata.FirmwarePath))
                    {
                        string firmwareImageText = System.IO.File.ReadAllText(packageMetadata.FirmwarePath);
                        package.FirmwareImage = File.ReadAllBytes(packageMetadata.FirmwarePath);
                    }
                    else
                    {
                        throw new FirmwareLoaderException("Path to firmware file " + packageMetadata.FirmwarePath + " is invalid.");
                    }
                }

                Msp430Firmware firmware = new Msp430Firmware(packageMetadata.FirmwarePath);
                if (firmware.EntryPoint == null)
                {
                    throw new FirmwareLoaderException("Firmware entry point is null, possible invalid firmware image.");
                }
                package.EntryPoint = firmware.EntryPoint;
                log.Info("Firmware entry point from file:  " + firmware.EntryPoint);

                // An empty PasswordPath skips all three password reads, so the package carries no
                // password bytes.
                if (packageMetadata.PasswordPath != "")
                {
                    if (File.Exists(packageMetadata.PasswordPath))
                    {
                        string passwordFileText = System.IO.File.ReadAllText(packageMetadata.PasswordPath);
                        package.Password = File.ReadAllBytes(packageMetadata.PasswordPath);
                        string passwordFolder = Path.GetDirectoryName(packageMetadata.PasswordPath);
                        string passwordPathNewDefault = Path.Combine(passwordFolder, passwordPathDefault);
                        package.PasswordDefault = File.ReadAllBytes(passwordPathNewDefault);
                        string passwordPathNewWrong = Path.Combine(passwordFolder, passwordPathWrong);
                        package.PasswordWrong = File.ReadAllBytes(passwordPathNewWrong);
                    }
                    else
                    {
                        throw new FirmwareLoaderException("Path to password file " + packageMetadata.PasswordPath + " is invalid.");
                    }
                }

                package.bAllowUpdateFromAnyVersion = bAllowUpdateFromAnyVersion;
                package.UpdateFromFirmwareVersionNumber = packageMetadata.VersionNumberOfBase;
                package.FirmwareVersionNumber = packageMetadata.FirmwareVersionNumber;
                package.SensorDescriptionList = packageMetadata.TargetSensorDescriptionList;
               
                return SerializePackage(package, packagePath);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw new FirmwareLoaderException("Problem creating package.");
            }
        }

        /// <summary>
        /// Writes the package as single-line JSON, overwriting any existing file.
        /// TypeNameHandling.Auto adds $type entries only where a value's runtime type differs from
        /// its declared type. The catch rethrows unchanged, so the method either returns true or
        /// throws.
        /// </summary>
        public static bool SerializePackage(Package _package, string _packagePath)
        {
            bool success = false;
            try
            {
                string s = JsonConvert.SerializeObject(_package, Formatting.None,
                            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
                File.WriteAllText(_packagePath, s);
                success = true;
            }
            catch
            {
                throw;
            }
            return success;
        }

        /// <summary>
        /// Reads the whole file and maps it onto a Package with TypeNameHandling.None, so type
        /// names are not used to choose what to create; read and parse errors pass through
        /// unchanged.
        /// </summary>
        public static Package DeserializePackage(string _packagePath)
        {
            try
            {
                Package package = JsonConvert.DeserializeObject<Package>(File.ReadAllText(_packagePath),
                                   new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None });
                return package;
            } catch {
                throw;
            }

        }


        /// <summary>
        /// Runs a direct load: writes a fresh script for this port, starts the tool on it with
        /// output captured and waits up to 20 s. ConfigureLoader must have run first, since the
        /// script points at firmware.txt and uses EntryPoint. Only SET_PC in the output decides the
        /// result.
        /// </summary>
        public bool Load(string comPortString)
        {
            bool retVal = false;

            log.Info("Firmware load started on " + comPortString);
            System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
            Info.FileName = bslScripterPath;
            // The script is regenerated on every call, so it reflects passwordPath and EntryPoint
            // as they are now.
            Info.Arguments = PrepareScriptFile(comPortString);
            Info.WorkingDirectory = Path.GetDirectoryName(bslScripterPath);
            Info.UseShellExecute = false;
            Info.CreateNoWindow = true;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardInput = true;
            DateTime sampleStart = DateTime.Now;
            double elapsedMS;

            using (Process bslScripter = Process.Start(Info))
            {
                // Starting the read before waiting keeps the tool from stalling on a full output
                // pipe while this thread waits for it to exit.
                var output = bslScripter.StandardOutput.ReadToEndAsync();
                // Returns after 20 000 ms even if the tool is still running; the result is ignored
                // and HasExited is checked below instead.
                bslScripter.WaitForExit(20000);
                if (!bslScripter.HasExited)
                {
                    bslScripter.Refresh();
                    if (bslScripter.Responding)
                    {
                        Console.WriteLine("Status = Running");
                    }
                    else
                    {
                        Console.WriteLine("Status = Not Responding");
                        bslScripter.Kill();
                    }
                }

                TimeSpan sampleElapsed = new TimeSpan(DateTime.Now.Ticks) - new TimeSpan((sampleStart).Ticks);
                elapsedMS = sampleElapsed.TotalMilliseconds;

                if (bslScripter.HasExited)
                {
                    int exitCode = bslScripter.ExitCode;
                    // firmware.txt is removed after every finished run, so a second Load needs
                    // ConfigureLoader again to recreate it.
                    if (File.Exists(Path.Combine(BslScripterFolder, scripterTxtFile))) //If process exits normally we can delete
                    {
                        File.Delete(Path.Combine(BslScripterFolder, scripterTxtFile));
                    }
                }
                else
                {
                    log.Info("bslProcess timed out without exiting and was killed");
                    bslScripter.Kill();
                    // Kill returns before the process is gone; polling every 5 ms holds the
                    // deletion back until the tool has ended.
                    while (!bslScripter.HasExited)
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                    if (File.Exists(Path.Combine(BslScripterFolder, scripterTxtFile)))
                    {
                        File.Delete(Path.Combine(BslScripterFolder, scripterTxtFile));
                    }
                }
                String consoleStr = output.Result;
                // SET_PC is the script's last command, and its presence in the console text is the
                // only success test.
                if (consoleStr.Contains("SET_PC"))
                {
                    log.Info("Firmware load successful on " + comPortString);
                    retVal = true;
                }
                else
                {
                    log.Info("Firmware load failed on " + comPortString);
                }
            }
            log.Info("Elapsed time (mS) for firmware load is " + elapsedMS.ToString());
            return retVal;
        }

        //load with arguments for either a package or and args structure
        public bool Stage(string comPortString, string packagePath, bool usePackagePassword)

        {
            // Unpacks a package into the scripter folder for LoadFromStaged. It writes
            // firmware.txt, then either pwd.txt or the wrong and default password files, then sets
            // EntryPoint and writes the script, whose bare name becomes ArgsString. Returns false
            // if a written file stays locked through about a second of retries, and true only when
            // every step completes; exceptions are logged and rethrown.
            try
            {
                package = DeserializePackage(packagePath);
                PackageVersionNumber = package.FirmwareVersionNumber;
                if (!_writeTxtFile(package.FirmwareImage))
                {
                    log.Error("Failed to write firmware image .txt file.");
                    return false;
                }
                if (usePackagePassword)
                {
                    log.Info("Creating password file from package");
                    // A bare name, so RX_PASSWORD resolves it in the tool's working directory, the
                    // folder _writePwdFile writes it into.
                    passwordPath = scripterPwdFile;
                    if (!_writePwdFile(package.Password, passwordPath))
                    {
                        return false;
                    }
                } else
                {
                    log.Info("Staging with default pwd, FRAM will be cleared...");
                    // Cleared so PrepareScriptFile emits the wrong-then-default password lines,
                    // whose file names match the two written next; with ||, a failed first write
                    // skips the second.
                    passwordPath = "";
                    if (!_writePwdFile(package.PasswordWrong, scripterPwdWrongFile) || !_writePwdFile(package.PasswordDefault, scripterPwdDefaultFile))
                    {
                        return false;
                    }
                }

                // Set before PrepareScriptFile, which copies it into the SET_PC line.
                EntryPoint = package.EntryPoint;
                ArgsString = PrepareScriptFile(comPortString); //use the script path from argsString has the latest pw path
                return true; //only set to true in event of successful staging
            } catch (Exception ex)
            {
                log.Error("Staging firmware load failed:  " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Deletes firmware.txt, pwd.txt, the current script and the log files in the scripter
        /// folder, leaving the wrong and default password files in place. I/O errors are logged and
        /// rethrown, so it returns true or throws.
        /// </summary>
        public bool CleanUp()
        {
            try
            {

                if (File.Exists(Path.Combine(BslScripterFolder, scripterTxtFile)))
                {
                    log.Info("Deleting " + Path.Combine(BslScripterFolder, scripterTxtFile));
                    File.Delete(Path.Combine(BslScripterFolder, scripterTxtFile));
                }
                if (File.Exists(Path.Combine(BslScripterFolder, scripterPwdFile)))
                {
                    log.Info("Deleting " + Path.Combine(BslScripterFolder, scripterPwdFile));
                    File.Delete(Path.Combine(BslScripterFolder, scripterPwdFile));
                }

                if (File.Exists(Path.Combine(BslScripterFolder, scriptFileName)))
                {
                    log.Info("Deleting " + Path.Combine(BslScripterFolder, scriptFileName));
                    File.Delete(Path.Combine(BslScripterFolder, scriptFileName));
                }

                // With a three-character extension this pattern also matches longer extensions
                // starting with .log, such as .logx, and those are deleted too.
                string[] files = Directory.GetFiles(BslScripterFolder, "*.log");
                foreach (string file in files)
                {
                    log.Info("\t " + file);
                    log.Info("Deleting " + file);
                    File.Delete(file);
                }
                return true;
            } catch (Exception ex)
            {
                log.Error("Cleanup after firmware load failed:  " + ex.Message);
                throw;
            }
        }


        //write the .txt file
        private bool _writeTxtFile(byte[] firmwareImage)
        {
            // Overwrites firmware.txt in the scripter folder with the image, then returns false
            // only if FileIsInUse finds it locked against a shared read-write open for its whole
            // one-second window. A null image makes WriteAllBytes throw; that is logged and
            // rethrown.
            try
            {
                string TargetPath = Path.Combine(BslScripterFolder, scripterTxtFile);
                log.Info("Writing file in _writeTxtFile():  " + TargetPath); 
                File.WriteAllBytes(TargetPath, firmwareImage);
                if (Helpers.FileIsInUse(TargetPath))
                {
                    return false; //failure
                }
                else
                {                   
                    return true; //success
                }
            } catch (Exception ex)
            {
                log.Error("Failed writing .txt file during staging:  " + ex.Message);
                throw;
            }
        }

        //write the password file
        private bool _writePwdFile(byte[] pwd, string fileName)
        {
            // Uses the same write-then-check as _writeTxtFile, with the given file name inside the
            // scripter folder.
            try
            {
                string TargetPath = Path.Combine(BslScripterFolder, fileName);
                log.Info("Writing file in _writePwdFile():  " + TargetPath);
                File.WriteAllBytes(TargetPath, pwd);
                if (Helpers.FileIsInUse(TargetPath))
                {
                    return false; //failure
                }
                else
                {
                    return true; //success
                }

            }
            catch (Exception ex)
            {
                log.Error("Failed writing password file during staging:  " + ex.Message);
                throw;
            }
        }

        //load from previously staged 
        public bool LoadFromStaged(string comPortString)
        {
            // Runs the tool on ArgsString as Stage left it, with the same concurrent output read,
            // 20 s wait and SET_PC test as Load(comPortString). comPortString appears only in log
            // lines; the port used is the one written into the script when Stage ran.
            bool retVal = false;
            log.Info("Firmware load started on " + comPortString);
            System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = bslScripterPath
            };
            log.Debug("bsl-scripter process path is " + bslScripterPath);

            Info.Arguments = ArgsString;
            log.Debug("bsl-scripter process ArgsString is " + ArgsString);

            Info.WorkingDirectory = Path.GetDirectoryName(bslScripterPath);
            Info.UseShellExecute = false;
            Info.CreateNoWindow = true;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardInput = true;
            DateTime sampleStart = DateTime.Now;
            double elapsedMS;
            
            using (Process bslScripter = Process.Start(Info))
            {
                var output = bslScripter.StandardOutput.ReadToEndAsync();
                bslScripter.WaitForExit(20000);
                if (!bslScripter.HasExited)
                {
                    bslScripter.Refresh();
                    if (bslScripter.Responding)
                    {
                        Console.WriteLine("Status = Running");
                        log.Info("bslProcess status = Running");
                    }
                    else
                    {
                        Console.WriteLine("bslProcess status = Not Responding");
                        log.Info("Not Responding, process will be killed.");
                        bslScripter.Kill();
                    }
                }

                TimeSpan sampleElapsed = new TimeSpan(DateTime.Now.Ticks) - new TimeSpan((sampleStart).Ticks);
                elapsedMS = sampleElapsed.TotalMilliseconds;

                if (bslScripter.HasExited)
                {

                    int exitCode = bslScripter.ExitCode;
                    // After a finished run only firmware.txt is removed here; pwd.txt and the
                    // script remain until CleanUp.
                    if (File.Exists(Path.Combine(BslScripterFolder, scripterTxtFile))) //If process exits normally we can delete
                    {
                        File.Delete(Path.Combine(BslScripterFolder, scripterTxtFile));
                    }
                }
                else
                {
                    log.Info("bslProcess timed out without exiting and was killed");
                    bslScripter.Kill();
                    while (!bslScripter.HasExited)
                    {
                        System.Threading.Thread.Sleep(5);
                    }

                    log.Debug("Preparing to delete...");
                    log.Debug("\tfile: firmware.txt");
                    log.Debug("\tfolder: " + BslScripterFolder);
                    // After a timeout each file is deleted only if FileIsInUse finds no
                    // conflicting handle, and each check may retry for up to a second.
                    if (File.Exists(Path.Combine(BslScripterFolder, scripterTxtFile)) && !Helpers.FileIsInUse(Path.Combine(BslScripterFolder, scripterTxtFile)))
                    {
                        File.Delete(Path.Combine(BslScripterFolder, scripterTxtFile));
                    }
                    if ((File.Exists(Path.Combine(BslScripterFolder, scripterPwdFile)) && !Helpers.FileIsInUse(Path.Combine(BslScripterFolder, scripterPwdFile))))
                    {
                        File.Delete(Path.Combine(BslScripterFolder, scripterPwdFile));
                    }
                }
                String consoleStr = output.Result;
                if (consoleStr.Contains("SET_PC"))
                {
                    log.Info("Firmware load successful on " + comPortString);
                    retVal = true;
                }
                else
                {
                    log.Info("Firmware load failed on " + comPortString);
                }
            }
            log.Info("Elapsed time (mS) for firmware load is " + elapsedMS.ToString());
            return retVal;
        }

        /// <summary>
        /// Runs ArgsString as it stands, with a 30 s wait. A tool still running then is killed.
        /// </summary>
        public bool Load()
        {
            bool retVal = false;

            System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
            Info.FileName = bslScripterPath;
            // Nothing is generated here, so ArgsString must already name a script, as the
            // two-argument constructor or Stage leaves it.
            Info.Arguments = ArgsString;
            Info.WorkingDirectory = Path.GetDirectoryName(bslScripterPath);
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardInput = true;

            log.Info("Firmware load started.");
            Process loaderProcess = Process.Start(Info);
            
            var output = loaderProcess.StandardOutput.ReadToEndAsync();
            // The unbounded wait after Kill is needed because ExitCode throws until the process
            // has really exited.
            if (!loaderProcess.WaitForExit(30000))
            {
                log.Info("bslProcess timed out without exiting and was killed");
                loaderProcess.Kill();
                loaderProcess.WaitForExit();
            }
            int exitCode = loaderProcess.ExitCode;

            String consoleStr = output.Result;
            loaderProcess.Dispose();
            if (consoleStr.Contains("SET_PC"))
            {
                log.Info("Firmware load successful.");
                retVal = true;
            }
            else
            {
                log.Info("Firmware load failed.");
            }
            return retVal;
        }

        /// <summary>
        /// Writes the script into the scripter folder and returns its bare file name for use as the
        /// tool's argument.
        /// </summary>
        private string PrepareScriptFile(string comPortString)
        //create the script file for loader input
        //e.g.
        // MODE FRxx UART 9600 %1
        // CHANGE_BAUD_RATE 115200
        // RX_DATA_BLOCK firmware.txt
        // SET_PC <entry point>
        {
            // There are twenty slots, of which six are filled with a password path and eight
            // without; i counts the lines actually written.
            string[] lines = new string[20];
            int i = 0; //counter

            // For COM5 this line reads MODE FRxx UART 9600 COM5 PARITY.
            lines[i++] = "MODE FRxx UART 9600 " + comPortString + " PARITY";

            if (String.IsNullOrEmpty(passwordPath))
            {
                lines[i++] = "RX_PASSWORD pass32_wrong.txt";
                lines[i++] = "DELAY 2000";
                lines[i++] = "RX_PASSWORD pass32_default.txt";
            }
            else
            {
                lines[i++] = "RX_PASSWORD " + passwordPath;
            }
            lines[i++] = "TX_BSL_VERSION";
            lines[i++] = "CHANGE_BAUD_RATE 115200";
            lines[i++] = "RX_DATA_BLOCK firmware.txt";

            // A null EntryPoint yields the line SET_PC with nothing after it.
            lines[i++] = "SET_PC " + EntryPoint;
            string scriptFilePath = (Path.Combine(BslScripterFolder, scriptFileName));
            File.Delete(scriptFilePath);
            // Deleting first means OpenOrCreate starts from an empty file, so no tail of a longer
            // earlier script survives.
            using (FileStream fs = File.Open(scriptFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            using (BufferedStream bs = new BufferedStream(fs))
            using (StreamWriter streamWriter = new StreamWriter(bs))
            {
                for (int j = 0; j < i; j++)
                {
                    streamWriter.WriteLine(lines[j]);
                }
                streamWriter.Close();
            }

            // The tool finds the file by this bare name because every run uses the scripter's
            // folder as its working directory.
            return scriptFileName;
        }
    }
}
