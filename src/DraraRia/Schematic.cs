/*
 * Loads a schematic description from XML into a flat list of block parameters and answers lookups
 * on it, mostly as JSON arrays. The XML element classes follow the file's nesting: IC elements
 * under the Schematic root, each holding Module elements whose Algorithm lists ModuleParameter
 * entries. blockParametersFromXml deserializes that tree and flattens each module parameter into
 * one BlockParameter, tagged with its IC number and cell name. The query methods then filter that
 * list by cell name, parameter name or algorithm type. ProcessAdapter runs an external program and
 * captures its output, and the loader exception class writes a log entry whenever one is
 * constructed.
 */
using Slf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace DraraRia
{
    /// <summary>
    /// Holds no state; each Execute call creates, runs and disposes its own process.
    /// </summary>
    public static class ProcessAdapter
    {
        /// <summary>
        /// fileName is the program to run. Output is read asynchronously on both streams so a full
        /// pipe cannot block the child before it exits.
        /// </summary>
        public static bool Execute(ref string output, string fileName, string Args)
        {
            // Filled from the process's event handlers; stdout keeps line breaks, stderr does not.
            var stdout = new System.Text.StringBuilder();
            var stderr = new System.Text.StringBuilder();
            var process = new System.Diagnostics.Process();
            var processStartInfo = new System.Diagnostics.ProcessStartInfo(fileName);
            processStartInfo.Arguments = Args;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            processStartInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;

            process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(
                                  (sender2, args) =>
                                  {
                                      // Each line gets a space and a newline appended. The last
                                      // event for a stream carries null Data, which still appends
                                      // a space and newline, so the captured output ends with one
                                      // extra pair.
                                      stdout.Append(args.Data + " \n");
                                  }
                              );

            process.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(
                                  (sender2, args) =>
                                  {
                                      // Error lines are joined with no separator, so lines "a" and
                                      // "b" become "ab"; the final null Data adds nothing.
                                      stderr.Append(args.Data);
                                  }
                              );


            process.StartInfo = processStartInfo;
            process.Start();
            // BeginOutputReadLine and BeginErrorReadLine can only be called after Start, since
            // they need the started process's streams.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits until both redirected streams reach end of
            // file, so both builders are complete when it returns.
            process.WaitForExit();
            process.Dispose();

            // Success depends only on stderr being empty, not on the exit code. A program that
            // exits nonzero but writes nothing to stderr returns true, and one that writes a
            // warning to stderr returns false with only the stderr text.
            if (stderr.Length == 0)
            {
                output = stdout.ToString();
                return true;
            }
            else
            {
                output = stderr.ToString();
                return false;
            }
        }
    }

    #region XML object class
    /// <summary>
    /// Each XmlElement name below matches a child element of a Register entry; every value is kept
    /// as raw text with no parsing here.
    /// </summary>
    [XmlType("Register")]
    public class ComponentRegister
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "AddrIncr")]
        public string AddrIncr { get; set; }
        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }
        [XmlElement(ElementName = "Data")]
        public string Data { get; set; }
    }

    [XmlRoot(ElementName = "Program")]
    public class ProgramRamImage
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "AddrIncr")]
        public string AddrIncr { get; set; }
        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }
        [XmlElement(ElementName = "Data")]
        public string Data { get; set; }
    }

    [XmlRoot(ElementName = "Parameter")]
    public class Parameter
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "AddrIncr")]
        public string AddrIncr { get; set; }
        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }
        [XmlElement(ElementName = "Data")]
        public string Data { get; set; }
    }

    [XmlRoot(ElementName = "ModuleParameter")]
    public class ModuleParameter
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "Value")]
        public string Value { get; set; }
        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }
        [XmlElement(ElementName = "Data")]
        public string Data { get; set; }
    }
    [XmlType("Algorithm")]
    public class Algorithm
    {
        [XmlElement(ElementName = "AlgoName")]
        public string AlgoName { get; set; }
        [XmlElement(ElementName = "DetailedName")]
        public string DetailedName { get; set; }
        [XmlElement(ElementName = "Description")]
        public string Description { get; set; }
        /// <summary>
        /// XmlElement on a list makes each repeated ModuleParameter child an item directly under
        /// Algorithm, with no wrapping element.
        /// </summary>
        [XmlElement(ElementName = "ModuleParameter")]
        public List<ModuleParameter> ModuleParameters { get; set; }
        [XmlElement(ElementName = "Table")]
        public Table Table { get; set; }
    }

    [XmlType("Module")]
    public class Module
    {
        [XmlElement(ElementName = "CellName")]
        public string CellName { get; set; }
        [XmlElement(ElementName = "Algorithm")]
        public Algorithm Algorithm { get; set; }
    }
    [XmlRoot(ElementName = "Table")]
    public class Table
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }
        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }
        [XmlElement(ElementName = "Value")]
        public string Value { get; set; }
        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }
        [XmlElement(ElementName = "Data")]
        public string Data { get; set; }
    }
    [XmlType("IC")]
    public class IC
    {
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "PartNumber")]
        public string PartNumber { get; set; }
        /// <summary>
        /// Register and Module children repeat directly under IC in the same unwrapped way.
        /// </summary>
        [XmlElement(ElementName = "Register")]
        public List<ComponentRegister> Registers { get; set; }
        [XmlElement(ElementName = "Program")]
        public ProgramRamImage Program { get; set; }
        [XmlElement(ElementName = "Parameter")]
        public Parameter Parameter { get; set; }
        [XmlElement(ElementName = "Module")]
        public List<Module> Modules { get; set; }
    }

    [XmlRoot(ElementName = "Schematic")]
    public class Schematic
    {
        public List<IC> ICs { get; private set; }
        public List<BlockParameter> BlockParameters { get; private set; }

        /// <summary>
        /// Maps each AlgType to the text that BlockNamesAsJson(AlgType) looks for inside an
        /// algorithm's detailed name.
        /// </summary>
        public static Dictionary<AlgType, string> AlgTypeDictionary = new Dictionary<AlgType, string>(){
                {AlgType.DCInpAlg,"DCInpAlg"},
                {AlgType.sin_lookupAlg1940,"sin_lookupAlg1940"},
                {AlgType.ReadBackAlgSigma200,"ReadBackAlgSigma200"},
                {AlgType.FistOrderSingle,"FistOrderSingle"},
                {AlgType.monomux1940ns,"monomux1940ns"},
                {AlgType.HardClipNewAlg,"HardClipNewAlg"},
                {AlgType.EQ1940Invert,"EQ1940Invert"},
                {AlgType.Gain1940AlgNS,"Gain1940AlgNS"},
                {AlgType.MultCtrlDelGrowAlg,"MultCtrlDelGrowAlg"},
                {AlgType.NthOrderDouble,"NthOrderDouble"}
            };

        /// <summary>
        /// Reads and flattens the file when the object is built, so a missing file or malformed XML
        /// comes out as an exception from the constructor.
        /// </summary>
        public Schematic(string xmlFilePath)
        {
            BlockParameters = new List<BlockParameter>();
            try
            {
                BlockParameters = blockParametersFromXml(xmlFilePath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Distinct cell names of all loaded parameters as a JSON string array, such as
        /// ["Gain1","EQ1"]; with no parameters the result is [].
        /// </summary>
        public string BlockNamesAsJson()
        {
            var moduleNames = new List<string>();
            try
            {
                moduleNames = BlockParameters.Select(bp => bp.ParentCellName).Distinct().ToList();
            }
            catch (Exception)
            {
                throw;
            }
            return JsonConvert.SerializeObject(moduleNames.ToArray());
        }

        /// <summary>
        /// A block qualifies when its algorithm's detailed name contains the mapped text. For
        /// AlgType.Gain1940AlgNS, a module whose detailed name contains Gain1940AlgNS is listed
        /// once however many parameters it has. An AlgType missing from AlgTypeDictionary throws
        /// KeyNotFoundException, and a parameter with a null detailed name makes Contains throw.
        /// </summary>
        public string BlockNamesAsJson(AlgType algType)
        {
            var processedNames = new List<string>();
            try
            {
                // Grouping by cell name and taking each group's first element leaves one entry per
                // cell, in order of first appearance.
                processedNames = BlockParameters.Where(bp => bp.AlgorithmDetailedName.Contains(AlgTypeDictionary[algType]))                                                
                                                .GroupBy(bp => bp.ParentCellName)
                                                .Select(bp => bp.FirstOrDefault())                                                
                                                .Select(cn => cn.ParentCellName).ToList();
            }
            catch (Exception)
            {
                throw;
            }
            return JsonConvert.SerializeObject(processedNames.ToArray());
        }

        /** Returns list of parameter name strings for given module/block name*/
        public List<string> ParameterNamesForBlock(string blockName)
        {
            var paramNames = new List<string>();
            try
            {
                // The match is exact and case-sensitive. An unknown block yields an empty list,
                // and names are kept in file order, repeats included.
                var bps = BlockParameters.Where(bp => bp.ParentCellName == blockName).ToList();
                foreach (var bp in bps)
                {
                    paramNames.Add(bp.Name);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return paramNames;
        }

        /** Returns list of parameter name strings (as JSON) for given module/block name*/
        public string ParameterNamesForBlockAsJson(string blockName)
        {
            var paramNames = new List<string>();
            try
            {
                // Same selection as ParameterNamesForBlock, returned as a JSON string array.
                var bps = BlockParameters.Where(bp => bp.ParentCellName == blockName).ToList();
                foreach (var bp in bps)
                {
                    var name = bp.Name;
                    paramNames.Add(name);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return JsonConvert.SerializeObject(paramNames.ToArray());
        }

        /// <summary>
        /// Returns the IC number and decimal address of the first parameter matching both names, so
        /// IC 1 at address 20 gives "1,20". With no match the result is the empty string.
        /// </summary>
        public string ParameterIcNumberAndAddressAsCsv(string blockName, string parameterName)
        {
            string result = "";
            foreach (var bp in BlockParameters)
            {
                if (bp.Name == parameterName && bp.ParentCellName == blockName)
                {
                    result = bp.IcNumber + "," + bp.Address;
                    break;
                }
            }
            return result;
        }

        protected List<BlockParameter> blockParametersFromXml(string xmlFilePath)
        {
            // The whole file is read into memory before parsing; a missing file throws here.
            string xmlData = System.IO.File.ReadAllText(xmlFilePath);
            List<BlockParameter> bps = new List<BlockParameter>();
            List<IC> schematic = new List<IC>();

            // The root element is Schematic, but the type deserialized is List<IC>, so each IC
            // child becomes one list entry and the Schematic class is not built from the file.
            XmlRootAttribute xRoot = new XmlRootAttribute();
            xRoot.ElementName = "Schematic";
            xRoot.IsNullable = true;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<IC>), xRoot);
                // DTDs are skipped and no external resources are resolved while reading.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (TextReader reader = new StringReader(xmlData))
                using (XmlReader xmlReader = XmlReader.Create(reader, readerSettings))
                {
                    schematic = (List<IC>)serializer.Deserialize(xmlReader);
                }

                foreach (var ic in schematic)
                {
                    foreach (var module in ic.Modules)
                    {
                        // Every module parameter becomes one BlockParameter, so the result holds
                        // one entry per ModuleParameter element across all ICs and modules.
                        foreach (var moduleParameter in module.Algorithm.ModuleParameters.ToList())
                        {
                            // The IC number is the first run of digits in the IC name, so "IC 2"
                            // gives 2. A name with no digits gives an empty match, which
                            // Convert.ToInt32 rejects with FormatException.
                            int iCNumber = Convert.ToInt32(Regex.Match(ic.Name, @"\d+").Value);
                            // Address and Size must be decimal text: "20" gives 20, while hex such
                            // as "0x14" throws FormatException, and a missing element gives 0.
                            // Data takes the ModuleParameter's Value element, not its Data
                            // element.
                            var bp = new BlockParameter
                            {
                                IcNumber = iCNumber,
                                AlgorithmDetailedName = module.Algorithm.DetailedName,
                                ParentCellName = module.CellName,
                                Name = moduleParameter.Name,
                                Type = moduleParameter.Type,
                                Address = Convert.ToUInt32(moduleParameter.Address),
                                Data = moduleParameter.Value,
                                SizeInBytes = Convert.ToInt32(moduleParameter.Size)
                            };
                            bps.Add(bp);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bps;
        }

        /// <summary>
        /// Formats each parameter as "cell,ic,name,address", for example "Gain1,1,Gain1Step,20".
        /// </summary>
        private static string[] toStringArray(List<BlockParameter> BlockParameters)
        {
            List<string> moduleNames = new List<string>();
            foreach (var bp in BlockParameters)
            {
                string[] components = { bp.ParentCellName, bp.IcNumber.ToString(), bp.Name, bp.Address.ToString() };
                moduleNames.Add(string.Join(",", components));
            }
            return moduleNames.ToArray();
        }

        /// <summary>
        /// Copies the names into a new array in the same order.
        /// </summary>
        private static string[] toStringArray(List<string> blockParameterNames)
        {
            return blockParameterNames.ToArray();
        }
    }
    #endregion

    /// <summary>
    /// Every constructor writes an error entry through the shared static logger, so an instance is
    /// logged when it is created, even if it is never thrown.
    /// </summary>
    public class TM4C123FirmwareLoaderException : Exception
    {
        private static ILogger log = LoggerService.GetLogger();

        public TM4C123FirmwareLoaderException()
        {
            log.Error("Exception: TM4C123FirmwareLoader");
        }
        public TM4C123FirmwareLoaderException(string message) : base(message)
        {
            log.Error("Exception: TM4C123FirmwareLoaderException:  " + message);
        }
        public TM4C123FirmwareLoaderException(string message, Exception inner) : base(message, inner)
        {
            // The inner exception goes to the logger as well as to the base constructor, so its
            // details appear in the log entry.
            log.Error(inner, "Exception: TM4C123FirmwareLoaderException:  " + message);
        }
    }
}
