/*
 * Chooses and checks an MSP430 firmware file and gathers the symbols that the rest of the
 * application reads from it. ValidateFirmware is the entry point. For a TI-TXT file it has
 * validateSelectedTiTxtFile build an Msp430Firmware, which must find the ELF and linker XML files,
 * and generateSymbolTable runs ofd430.exe when no symbol table is found. It then pulls the
 * microcontroller symbols from that firmware object and the DSP parameters from a dsp.xml that
 * getDspParameters locates. The results stay in fields behind read-only properties, so callers
 * must run ValidateFirmware before reading MicrocontrollerSymbols, DspParameters or IsValid.
 */
using DraraRia.Common;
using Slf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DraraRia.BusinessLogic
{
    public class FirmwareService : IFirmwareService
    {
        /// <summary>
        /// Set by ValidateFirmware after a successful TI-TXT check and set to null when the check
        /// fails; the hex branch leaves it as it was.
        /// </summary>
        List<Symbol> microcontrollerSymbols;
        List<SigmaParameter> dspParameters;
        /// <summary>
        /// Assigned in validateSelectedTiTxtFile, and set to null there when the ELF or linker XML
        /// file is missing or loading throws; ValidateFirmware reads it right after that call.
        /// </summary>
        Msp430Firmware msp430Firmware;

        string msp430FirmwarePath;

        public List<Symbol> MicrocontrollerSymbols
        {
            get { return microcontrollerSymbols; }
        }

        public List<SigmaParameter> DspParameters
        {
            get { return dspParameters; }
        }

        public Msp430Firmware Msp430Firmware
        {
            get { return msp430Firmware; }
        }

        public string FirmwarePath
        {
            get { return msp430FirmwarePath; }
        }

        public bool IsValid { get; private set; }
        public bool HasDspParameters { get; private set; }
        /// <summary>
        /// Passed to SymbolsFromOfd430Xml when symbols are extracted; the constructor sets it to
        /// true, so it must be changed before ValidateFirmware runs to have any effect.
        /// </summary>
        public bool FilterPermanentPersistent { get; set; }

        public string LastPath { get; set; }

        public string Filter { get; set; }

        /// <summary>
        /// Used only by GetNewFirmware.
        /// </summary>
        readonly OpenFileDialog ofdMsp430FirmwarePath = new OpenFileDialog();

        public FirmwareService()
        {
            FilterPermanentPersistent = true;

        }


        /// <summary>
        /// Obsolete with the error flag set to true, so any compiled call to it fails to build; it
        /// shows the dialog itself and returns the loaded firmware only when ValidateFirmware
        /// accepts the chosen file.
        /// </summary>
        [Obsolete("The OpenFileDialog is moved out of the service and  into the VIEW  ", true)]
        public Msp430Firmware GetNewFirmware()
        {
            log.Info(Helpers.GetTraceMessage(" ", "GetNewFirmware"));

            IsValid = false;

            ofdMsp430FirmwarePath.Filter = "TI-Txt|*.txt|All files (*.*)|*.*";

            if (ofdMsp430FirmwarePath.ShowDialog() == DialogResult.OK)
            {
                if (ValidateFirmware(ofdMsp430FirmwarePath.FileName))
                {
                    IsValid = true;
                    return msp430Firmware;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Also a build error when called; it returns an empty string when no firmware was chosen
        /// or accepted.
        /// </summary>
        [Obsolete("Not used any more", true)]
        public string GetFirmwarePath()
        {
            log.Info(Helpers.GetTraceMessage(" ", "GetFirmwarePath"));

            if (GetNewFirmware() != null)
            {
                return msp430FirmwarePath;
            }
            else
                return "";
        }

        /// <summary>
        /// Returns true only for a TI-TXT file that passes validateSelectedTiTxtFile; any exception
        /// is logged, shown in a message box and turned into false.
        /// </summary>
        public bool ValidateFirmware(string firmwarePath)
        {
            bool result = false;

            log.Info(Helpers.GetTraceMessage(" ", "ValidateFirmware"));

            try
            {
                // The test is a case-sensitive substring match on the extension, so ".txt" takes
                // this branch, while ".TXT" matches neither branch and the method returns false
                // without touching any state.
                if (Path.GetExtension(firmwarePath).Contains("txt"))
                {
                    // This call must come first, since it assigns msp430Firmware, which the symbol
                    // extraction below reads.
                    if (validateSelectedTiTxtFile(firmwarePath))
                    {
                        result = true;
                        IsValid = true;
                        msp430FirmwarePath = firmwarePath;


                        //  extract all microcontroller embedded related symbols
                        microcontrollerSymbols = msp430Firmware.SymbolsFromOfd430Xml(FilterPermanentPersistent);

                        //  extract all dsp embedded related symbols
                        dspParameters = getDspParameters(firmwarePath);

                        // HasDspParameters only tells whether a dsp.xml file was found and read;
                        // an empty parameter list still counts as true.
                        if (dspParameters != null)
                            HasDspParameters = true;
                        else
                            HasDspParameters = false;


                    }
                    else
                    {
                        // A failed check drops the path and both lists, so properties read
                        // afterwards show no firmware.
                        IsValid = false;
                        msp430FirmwarePath = "";
                        microcontrollerSymbols = null;
                        dspParameters = null;
                    }
                }
                else if (Path.GetExtension(firmwarePath).Contains("hex"))
                {
                    // New format which uses IAR compiled firmware.  This format requires 2 files, a xxx.hex file and
                    // individually compiled .out file.    The .out file can be created by selecting:  IAR->Project-> Create Output-> Debug info with terminal I/O.
                    // Create output  must be enabled to enable this dropdown
                    string outFileName = Path.ChangeExtension(firmwarePath,  ".out");

                    // For app.hex this looks for app.out in the same folder. Even when both exist,
                    // only the path is stored: result stays false, IsValid keeps its previous
                    // value and the symbol lists are not rebuilt.
                    if (File.Exists(firmwarePath) && File.Exists(outFileName))
                    {
                        msp430FirmwarePath = firmwarePath;
                    }
                    else
                    {
                        MessageBox.Show("Cannot find TI-txt file or .out file");
                    }
                }
            }
            catch (Exception ex)
            {
                // msp430FirmwarePath and the symbol list keep whatever they held when the exception
                // came, and IsValid is cleared.
                result = false;
                IsValid = false;
                log.Error("Exception in FirmwareService:  " + ex.Message);
                MessageBox.Show("Error selecting firmware file or cannot find one of the support files", "Firmware Service error");
            }

            return result;
        }

        //  this function also checks for/creates msp430 Symboltable.xml file
        private bool validateSelectedTiTxtFile(string firmwarePath)
        {
            // The result is true only when the Msp430Firmware constructor reports both the ELF
            // (.out) file and the linker XML file; if either is missing, msp430Firmware is
            // cleared, a warning is shown and the result stays false.
            bool result = false;

            log.Info(Helpers.GetTraceMessage(" ", "validateSelectedTiTxtFile"));

            try
            {
                //  perform all file loading and conversions.
                msp430Firmware = new Msp430Firmware(firmwarePath);

                //  check elf and linker files existance.

                if (msp430Firmware.ElfFound == false)
                {
                    msp430Firmware = null;
                    MessageBox.Show("Warning .out (ELF) file was not found in the same folder as the TI-TXT file. Possibly not a valid TI-TXT file:  should always find .out which is ELF output of TI build tools.  You will get this message possibly if you selected a file not in the build folder.");
                }
                else if (msp430Firmware.LinkInfoXmlFound == false)
                {
                    msp430Firmware = null;
                    MessageBox.Show("Warning:   linker xml file not found, using default entry point for firmware load.");
                }
                else if ((msp430Firmware.ElfFound == true) && (msp430Firmware.LinkInfoXmlFound == true))
                {
                    result = true;
                }

                //  check for symbol file.
                if (result == true)
                {
                    // A failure to generate the symbol table is logged and shown but does not
                    // change the result, so the caller still treats the file as valid.
                    if (msp430Firmware.SymbolTableOfd430Found == false)
                    {
                        //  if no non-ofd430 generated symboltable.xml already exists, then create it from elf
                        if (generateSymbolTable(firmwarePath) == false)
                        {
                            log.Error("Failed to create symbol table file from .txt file in " + Path.GetDirectoryName(firmwarePath));
                            MessageBox.Show("Failed to create symbol table file from .txt file in " + Path.GetDirectoryName(firmwarePath));
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                log.Error("Exception in validateSelectedTiTxtFile:  " + ex.Message);
                // Returns whatever result held at the throw, after dropping the firmware object; a
                // throw from the Msp430Firmware constructor gives false.
                msp430Firmware = null;
                return result;
            }
        }

        //  This uses the ofd430 utility (.Net enabled version of ofd430.exe)  to open the elf file and 
        //  create the symbol table as an output xml file.
        private bool generateSymbolTable(string firmwarePath)
        {
            // Runs ofd430.exe from the folder of the executing assembly against the .out file
            // beside the firmware, and writes SymbolTable.xml into that same folder. For
            // fw\app.txt the arguments become --obj_display=norawdata -x
            // -o="<full>\fw\SymbolTable.xml" "<full>\fw\app.out". Returns the result of
            // ProcessAdapter.Execute, or false when building the paths or launching the tool
            // throws.
            string output = "";
            bool ProcessAdapterGood = false;

            log.Info(Helpers.GetTraceMessage(" ", "generateSymbolTable"));

            try
            {
                log.Info("Firmware path: " + firmwarePath);

                //  get folder
                string elfFolder = Path.GetDirectoryName(firmwarePath);
                log.Info("elfFolder: " + elfFolder);

                //  get path and quote-ize
                string elfPath = getPath(elfFolder, Path.GetFileNameWithoutExtension(firmwarePath) + ".out");
                // Both paths are quoted so that folders with spaces reach the tool as one argument
                // each.
                elfPath = "\"" + elfPath + "\"";
                log.Info("elfPath: " + elfPath);

                //  create output file path
                string symbolTableName = getPath(elfFolder, "SymbolTable.xml");

                //  create argument line
                string ofd430ArgsString = "--obj_display=norawdata -x -o=\"" + symbolTableName + "\" " + elfPath;
                log.Info("ofd430ArgsString: " + ofd430ArgsString);

                string ofd430Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                log.Info("ofd430Folder: " + ofd430Folder);

                string ofd430Path = Path.GetFullPath(Path.Combine(ofd430Folder, "ofd430.exe"));
                ofd430Path = "\"" + ofd430Path + "\"";


                // launch process to process elf and generate symbol table
                log.Info("Launching " + ofd430Path);
                ProcessAdapterGood = ProcessAdapter.Execute(ref output, ofd430Path, ofd430ArgsString);


            }
            catch (Exception ex)
            {
                log.Error("Exception occurred launching process: " + ex.Message);
            }

            return ProcessAdapterGood;
        }

        /// <summary>
        /// Fills dspParameters with copies that keep only each parameter's name and address, with
        /// the other four constructor values set to 0, and returns the list read by
        /// SigmaDsp.XmlParameters as it came.
        /// </summary>
        private List<SigmaParameter> dspXmlFileToList(string filename)
        {
            log.Info(Helpers.GetTraceMessage(" ", "dspXmlFileToList"));

            List<SigmaParameter> sigmaParamsList = SigmaDsp.XmlParameters(filename);
            
            dspParameters = new List<SigmaParameter> { };

            foreach (SigmaParameter sp in sigmaParamsList)
            {
                var param = new SigmaParameter(sp.Name, sp.Address, 0, 0, 0, 0);
                dspParameters.Add(param);
            }

            return sigmaParamsList;

        }

        /// <summary>
        /// Prefers dsp.xml in the parent of the firmware's folder and falls back to the firmware's
        /// own folder; for X\Debug\app.txt it tries X\dsp.xml, then X\Debug\dsp.xml. Returns null
        /// when neither exists, which ValidateFirmware turns into HasDspParameters being false.
        /// </summary>
        private List<SigmaParameter> getDspParameters(string firmwarePath)
        {
            List<SigmaParameter> dspParameterList = null;

            log.Info(Helpers.GetTraceMessage(" ", "getDspParameters"));

            string firmwareFolder = Path.GetDirectoryName(firmwarePath);

            string dspXmlPath = Path.GetFullPath(Directory.GetParent(firmwareFolder).ToString() + "\\dsp.xml");

            if (!File.Exists(dspXmlPath))
            {
                dspXmlPath = Path.GetFullPath(firmwareFolder + "\\dsp.xml");
            }

            if (File.Exists(dspXmlPath))
            {
                dspParameterList = dspXmlFileToList(dspXmlPath);
            }

            return dspParameterList;

        }

        /// <summary>
        /// Path.GetFullPath normalises the combined path and resolves a relative folder against the
        /// current working directory.
        /// </summary>
        private string getPath(string folderName, string fileName)
        {
            return Path.GetFullPath(Path.Combine(folderName, fileName));
        }

        private static readonly ILogger log = LoggerService.GetLogger();
    }
}
