/*
 * Checks a TI-TXT firmware image and finds the build outputs beside it, then reads its load
 * address and its global variables with their addresses and sizes. The constructor must run first.
 * It derives the _linkinfo.xml, SymbolTable.xml and .out paths from the image's folder and base
 * name, records which of them exist, and reads the entry point from the linker XML. Symbol lists
 * come either from SymbolTable.xml's elf32_sym entries or from the linker XML. In the linker XML,
 * symbols, object components and logical groups are linked to each other by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Slf;



namespace DraraRia
{
	  public class Msp430Firmware
    {
		/*
		 * This class processes firmware files when provided a complete path to the TI-TXT firmware file which is processed prior to firmware load.  
		 * It requires the existence of certain key files that are produced by the Linker stage of the firmware build process.
		 * Code in this class needs to resolve a start address for the firmware, understand the size of the persistent section of the firmware, 
		 * and determine the memory locations and sizes for all variables so that calibration and device settings can be persisted across closure 
		 * of this application and firmware updates.
		 */
		private static ILogger log = LoggerService.GetLogger();

	    public string LinkInfoXmlPath { get; private set; }
	    public string ElfPath { get; private set; }
		public bool TxtFound = false;
	    public string TxtPath { get; private set; }
	    public string SymbolTableOfd430Path { get; private set; }
	    public string FirmwareFolder { get; private set; }

	    public bool LinkInfoXmlFound { get; private set; }

	    public bool ElfFound { get; private set; }

	    public bool SymbolTableOfd430Found { get; private set; }
	    /// <summary>
	    /// Holds the same value as EntryPoint; the constructor sets both together.
	    /// </summary>
	    private string entryPoint;
	    public string EntryPoint { get; private set; }

	    /// <summary>
	    /// Any failure inside is logged and rethrown as a FirmwareException wrapping the first
	    /// error, including the FirmwareExceptions raised here. On success TxtFound and
	    /// LinkInfoXmlFound are true, while SymbolTable.xml and the .out file remain optional.
	    /// </summary>
	    public Msp430Firmware(string _firmwarePath)
	    {
		    LinkInfoXmlPath = "";
		    LinkInfoXmlFound = false;
		    SymbolTableOfd430Found = false;
		    SymbolTableOfd430Path = "";
		    ElfFound = false;
		    ElfPath = "";
			TxtFound = false;
			TxtPath = "";
		    EntryPoint = null;

			try
		    {
				// get or confirm paths for all needed resources
			    string _folder = Path.GetDirectoryName(_firmwarePath);
				if (!Directory.Exists(_folder))
				{
					log.Error(_folder + " is not accessible.");
					throw new FirmwareException("Invalid folder:  " + _folder);
				}

				if (File.Exists(_firmwarePath))
				{
					// Only the first line is checked, and it only needs to contain "@" to count as
					// TI-TXT. An empty file gives a null line and is refused like any other.
					var tgtTxt = File.OpenText(_firmwarePath);
					var ln1 = tgtTxt.ReadLine();
					if (ln1 != null && ln1.Contains("@"))
					{
						TxtPath = _firmwarePath;
						TxtFound = true;
					}
					else
					{
						// The reader is closed on both branches: here before throwing, and after
						// the branch when the file is accepted.
						tgtTxt.Close();
						log.Error(_firmwarePath + " is not a valid TI-TXT file");
						throw new FirmwareException("Not a valid TI-TXT file:  " + _firmwarePath);
					}
					tgtTxt.Close();
				}
				else
				{
					throw new FirmwareException("Firmware path not found:  " + _firmwarePath);
				}

				log.Info("Instantiating Msp430Firmware using folder " + _folder);
				FirmwareFolder = _folder;
			    // For fw\app.txt this gives fw\app_linkinfo.xml. The linker XML is required, and
			    // without it no start address can be read, so construction fails.
			    LinkInfoXmlPath = Path.GetFullPath(Path.Combine(_folder, (Path.GetFileNameWithoutExtension(_firmwarePath) + "_linkinfo.xml")));
			    if (File.Exists(LinkInfoXmlPath))
			    {
				    LinkInfoXmlFound = true;
				    entryPoint = startAddress(LinkInfoXmlPath);
				    EntryPoint = entryPoint;
					log.Info("Found EntryPoint of " + EntryPoint);
			    }
			    else
			    {
				    throw new FirmwareException("Error opening linker output file(s) in " + _firmwarePath + "\nStart address for firmware load is invalid.");
			    }
			    // SymbolTable.xml has a fixed name in the firmware folder and is not tied to the
			    // image's base name.
			    SymbolTableOfd430Path = Path.GetFullPath(Path.Combine(_folder, "SymbolTable.xml"));
			    if (File.Exists(SymbolTableOfd430Path))
			    {
				   // Always true at this point, because a missing linker XML has already thrown.
				   if (LinkInfoXmlFound)
				   {
					   // A SymbolTable.xml that is not newer than the linker XML is treated as
					   // stale and deleted, which leaves SymbolTableOfd430Found false.
					   if (File.GetLastWriteTime(SymbolTableOfd430Path) > File.GetLastWriteTime(LinkInfoXmlPath))
					   {
						   SymbolTableOfd430Found = true;
					   }
					   else
					   {
						   File.Delete(SymbolTableOfd430Path);
					   }
				   }
				}
			    // The .out file shares the image's base name. If it is absent, only ElfFound stays
			    // false; this is not an error.
			    ElfPath = Path.GetFullPath(Path.Combine(_folder, (Path.GetFileNameWithoutExtension(_firmwarePath) + ".out")));
			    if (File.Exists(ElfPath))
			    {
				    ElfFound = true;
			    }
		    }
			catch (Exception e)
		    {
				log.Error(e.ToString());
				throw new FirmwareException("Error opening or parsing firmware file(s) in " + _firmwarePath, e);
		    }
	    }

	    /// <summary>
	    /// Returns the address text of the first entry_point named _c_int00_noargs_mpu, or failing
	    /// that _c_int00_noargs, exactly as written in the XML and unparsed. A null path returns
	    /// null without loading anything.
	    /// </summary>
	    internal string startAddress(string xmlPath)
	    {
		   
		    string start_address = null;

		  	try
		    {	
			    if (xmlPath == null)
			    {
				    return start_address;
			    }

			    XElement root = XElement.Load(xmlPath);

			    var _start = from all_entry_points in root.Elements("entry_point")
				    where (string)all_entry_points.Element("name") == "_c_int00_noargs_mpu"
				    select all_entry_points;
			    XElement match = _start.FirstOrDefault();
			    if (match == null)
			    {
				    var _start2 = from all_entry_points in root.Elements("entry_point")
					    where (string)all_entry_points.Element("name") == "_c_int00_noargs"
					    select all_entry_points;
				    match = _start2.FirstOrDefault();
			    }
			    // With neither entry point present, match is null; the exception from reading its
			    // address is caught below and rethrown as a FirmwareException.
			    start_address = (string)match.Element("address");
		    }
			catch (Exception e)
		    {
				log.Error(e.ToString());
				throw new FirmwareException("Problem getting entryPoint from linker XML file", e);
		    }
		    return start_address;
		}

		/// <summary>
		/// Keeps only SymbolTable.xml entries whose st_bind is STB_GLOBAL and whose st_type is
		/// STT_OBJECT or STT_COMMON. Errors are logged and rethrown unchanged, and Done is printed
		/// either way.
		/// </summary>
		public List<Symbol> SymbolsFromOfd430Xml(bool bFilter)
	    {
		   
		   	 // load the SymbolTable.xml document containing just the symbols and their physical addresses, which replaces some of what is in the linker output XML document

		   string tempTableFile = "SymbolTable.xml";
			// The table is read from the linker XML's folder, so LinkInfoXmlPath must already be
			// set by the constructor.
			XElement root = XElement.Load(Path.Combine(Path.GetDirectoryName(LinkInfoXmlPath), tempTableFile));
		    List<Symbol> FilteredSymbolList = new List<Symbol>();
			List<Symbol> SymbolList = new List<Symbol>();
			List<string> FilterList = new List<string>();

			FilterList.Add(".TI.persistent");
			FilterList.Add(".bss");
			FilterList.Add(".const");
			FilterList.Add(".init_array");
			FilterList.Add(".data");
			FilterList.Add(".infoA");
			FilterList.Add(".infoB");
			FilterList.Add(".infoC");
			FilterList.Add(".infoD");
			FilterList.Add(".leaRAM");
			FilterList.Add(".LEA");
			FilterList.Add(".TI.bound:Program_Data_IC_1");
			FilterList.Add(".TI.bound:Param_Data_IC_1");
			FilterList.Add(".common");

		    try
		    {
				// st_size is parsed as hexadecimal, so a size of 1A gives 26.
				SymbolList = ((from symbol in (from symbol in root.Descendants("elf32_sym")
					select new Symbol()
					{
						SymbolName = (string)symbol.Element("st_name_string"),
						Address = (string)symbol.Element("st_value"),
						LogicalGroupName = (string)symbol.Element("st_shndx_string"),
						iSize = Convert.ToInt32((string)symbol.Element("st_size"), 16),
						st_bind = (string)symbol.Element("st_bind"),
						st_type = (string)symbol.Element("st_type")
					}
				).ToList() //  create list from query on XML doc
						   // filtering for symbols
					where symbol.st_bind == "STB_GLOBAL" &&
						((symbol.st_type == "STT_OBJECT") || (symbol.st_type == "STT_COMMON"))
					select symbol).ToList()); //  create list from query on SymbolList

				// With bFilter, a symbol is kept if its section is .TI.persistent or contains
				// .info or .TI.bound:. So a .bss symbol is dropped while a .infoB symbol is kept.
				if (bFilter)
				{
					List<Symbol> Symbols = ((from symbol in (from symbol in SymbolList
															 select symbol).ToList()
											 where symbol.LogicalGroupName == ".TI.persistent" || symbol.LogicalGroupName.Contains(".info") || symbol.LogicalGroupName.Contains(".TI.bound:")
											 select symbol).ToList());

					return Symbols;
				}

				return SymbolList;

			}
			catch (Exception eSym)
			{
				log.Error(eSym.ToString());
				// A bare throw rethrows the same exception with its original stack trace.
				throw;
			}
			finally
			{
				Console.WriteLine("Done");
			}
			
		}

	    /// <summary>
	    /// Builds the symbol list from the linker XML alone. A symbol is returned only if it
	    /// references an object component that appears in a logical group whose name matches
	    /// FilterList exactly. The returned symbol carries that group's name, plus its input file
	    /// reference when the component has one.
	    /// </summary>
	    public List<Symbol> SymbolsFromLinkInfoXml()
	    {
		    XElement root = XElement.Load(LinkInfoXmlPath);
			List<Symbol> SymbolList = new List<Symbol>();


            // These are exact group names; a group such as .text is not listed, so its symbols are
            // never returned.
            List<string> FilterList = new List<string> {".TI.persistent",".bss",".const",".init_array",".data",".infoA",".infoB",".infoC",
                                                        ".infoD",".leaRAM",".LEA",".TI.bound:Program_Data_IC_1", ".TI.bound:Param_Data_IC_1",".common" };

            Console.WriteLine("Querying linkinfo.xml for lists of groups and symbols");
            Console.WriteLine("----");


		    // Counts the symbols processed, so the error message shows how far the loop got.
		    int count = 0;
			try
		    {
				// create a list of the logical groups
				List<LogicalGroup> LogicalGroupList = root
					.Descendants("logical_group")
					.Select(lg => new LogicalGroup
					{
						sName = (string)lg.Element("name"),
						sAddress = (string)lg.Element("run_address"),
						sId = (string)lg.Attribute("id"),
						sObjectComponentRefs = lg.Descendants("object_component_ref").Select(contents => (string)contents.Attribute("idref")).ToList()
						
					}).ToList();
				// create a list of the object components
				foreach (var objComponent in root.Descendants("object_component")
													.Where(oc => !((string)oc.Element("name")).StartsWith(".text") &
													!((string)oc.Element("name")).StartsWith(".debug"))
										.Select(oc => new ObjectComponent
					{
						sName = (string)oc.Element("name"),
						sAddress = (string)oc.Element("run_address"),
						iSize = Convert.ToInt32((string)oc.Element("size"), 16),
						bInitialized = !(((string)oc.Element("uninitialized")) == "true"),
						sId = (string)oc.Attribute("id"),
						hasInputFileRef = oc.Element("input_file_ref") != null,
						sInputFileRef = oc.Element("input_file_ref") != null ? GetInputFileRefFromXML(root,(string)oc.Attribute("id")) : ""
						}).ToList())
				{
					// Input file paths are resolved only for components that have an
					// input_file_ref. Components whose name starts with .text or .debug were
					// already skipped.
					if (objComponent.hasInputFileRef)
						{
							objComponent.sInputFilePath = GetInputFilePathFromXML(root, objComponent.sInputFileRef);
						}
				}
				

				// The join keeps each logical group whose name equals a FilterList entry and drops
				// the rest. Two groups with the same listed name both remain.
				var irFilteredGroups = LogicalGroupList.Join(FilterList, g => g.sName, itg => itg, (g, itg) => g).ToList();

			    // create list of symbols - include object component it belongs to
			    foreach (var symbol in root.Descendants("symbol").Select(s => new Symbol
				    {
					    SymbolName = (string) s.Element("name"),
					    Address = (string) s.Element("value"),
					    sId = (string)s.Attribute("id"),
					    iSize = Convert.ToInt32((string) s.Element("size"), 16),
						hasObjectComponentRef = s.Element("object_component_ref") != null,

				    }).ToList())
				{
					// Symbols without an object_component_ref are counted but never added.
					if (symbol.hasObjectComponentRef)
					{
						// Resolves the symbol's object component id and then the component itself,
						// so its input file reference can be copied.
						symbol.ObjectComponentRef = GetObjectComponentRefFromSymbol(root, symbol.sId);
						var temp = GetObjectComponentFromXML(root, symbol.ObjectComponentRef, symbol.Address);
						if (temp.hasInputFileRef)
						{
							symbol.InputFileRef = temp.sInputFileRef;
							symbol.InputFilePath = GetInputFilePathFromXML(root, symbol.InputFileRef);
						}

						// If several filtered groups list the component, the last one checked
						// wins, because the name is overwritten each time.
						foreach (var LogicalGroup in irFilteredGroups)
						{
							foreach (var s in LogicalGroup.sObjectComponentRefs)
							{
								if (s == symbol.ObjectComponentRef)
								{
									symbol.LogicalGroupName = LogicalGroup.sName;
								}
							}
							
						}

						// A symbol is kept only when some filtered group claimed its component.
						if (symbol.LogicalGroupName != null)
						{
							SymbolList.Add(symbol);
						}
					}
					count++;
				}
					
				return SymbolList;
			}
			catch (Exception eSym)
		    {
			    log.Error(eSym.ToString());
			    Console.WriteLine("count is " + count + " "  + eSym.Message);
				throw;
		    }
		    finally
		    {
				// Runs whether the list is returned or an exception is rethrown.
				Console.WriteLine("Done");
		    }
	    }

		private string GetInputFilePathFromXML(XElement root, string sInputFileRef)
		{
			string s;
			s = "supply\\code\\for\\GetInputFilePathFromXML()";
			return s;
		}

		/// <summary>
		/// Returns the input_file_ref idref of the object_component with id sId. First throws if
		/// the id is absent, and a component without input_file_ref throws while being built. The
		/// caller only calls this when that element exists.
		/// </summary>
		private string GetInputFileRefFromXML(XElement root, object sId)
		{
			
			var eObject = ((from oc in (from oc in root.Descendants("object_component")
				where (string)oc.Attribute("id") == (string)sId
				select oc)
				select new ObjectComponent
				{
					sName = (string)oc.Element("name"),
					sAddress = (string)oc.Element("run_address"),
					iSize = Convert.ToInt32((string)oc.Element("size"), 16),
					bInitialized = !(((string)oc.Element("uninitialized")) == "true"),
					sId = (string)oc.Attribute("id"),
					hasInputFileRef = oc.Element("input_file_ref") != null,
					sInputFileRef = oc.Element("input_file_ref").Attribute("idref").Value
				}).ToList());

			return eObject.First().sInputFileRef;
		}

		/// <summary>
		/// Returns the object_component_ref idref of the symbol element with id sId.
		/// ObjectComponent is used here only to carry the name and reference. First throws if the
		/// id is not found.
		/// </summary>
		private string GetObjectComponentRefFromSymbol(XElement root, object sId)
		{
			var eObject = ((from oc in (from oc in root.Descendants("symbol")
					where (string)oc.Attribute("id") == (string)sId
					select oc)
				select new ObjectComponent
				{
					sName = (string)oc.Element("name"),
					sObjectComponentRef = oc.Element("object_component_ref").Attribute("idref").Value
				}).ToList());

			return eObject.First().sObjectComponentRef;
		}

		/// <summary>
		/// Does the same lookup on object_component elements. It returns the object_component_ref
		/// idref of the component with id sId, which must have that child.
		/// </summary>
		private string GetObjectComponentRefFromXML(XElement root, object sId)
		{
			var eObject = ((from oc in (from oc in root.Descendants("object_component")
				where (string)oc.Attribute("id") == (string)sId
				select oc)
				select new ObjectComponent
				{
					sName = (string)oc.Element("name"),
					sAddress = (string)oc.Element("run_address"),
					iSize = Convert.ToInt32((string)oc.Element("size"), 16),
					bInitialized = !(((string)oc.Element("uninitialized")) == "true"),
					sId = (string)oc.Attribute("id"),
					hasInputFileRef = oc.Element("input_file_ref") != null,
					sObjectComponentRef = oc.Element("object_component_ref").Attribute("idref").Value
				}).ToList());

			return eObject.First().sObjectComponentRef;
		}

		/// <summary>
		/// Builds the ObjectComponent whose id equals sIdRef. A missing input_file_ref gives an
		/// empty sInputFileRef and hasInputFileRef false.
		/// </summary>
		private ObjectComponent GetObjectComponentFromXML(XElement root, object sIdRef, string Address)
		{
			var eInputFile = ((from ob in (from ob in root.Descendants("object_component")
				where (string)ob.Attribute("id") == (string)sIdRef
				select ob)
				select new ObjectComponent
				{
					sName = (string)ob.Element("name"),
					sAddress = (string)ob.Element("run_address"),
					iSize = Convert.ToInt32((string)ob.Element("size"), 16),
					bInitialized = !(((string)ob.Element("uninitialized")) == "true"),
					sId = (string)ob.Attribute("id"),
					hasInputFileRef = ob.Element("input_file_ref") != null,
					sInputFileRef = ob.Element("input_file_ref") != null ? ob.Element("input_file_ref").Attribute("idref").Value : ""
				}).ToList());
			// Only the first match is returned, and First throws when no component has that id.
			return eInputFile.First();
		}

		public List<Symbol> SymbolsFromLinkInfoXml_Old()
	    {
		    string linkinfo = LinkInfoXmlPath;
		    List<Symbol> SymbolList = new List<Symbol>();
		    
		    GetElements(XDocument.Load(linkinfo), "logical_group").Descendants("name").Select(groupName => groupName);



            return SymbolList;
	    }

	    /// <summary>
	    /// Scans every node in document order and keeps elements whose local name matches, so
	    /// namespaces are ignored. Returns an empty list when nothing matches.
	    /// </summary>
	    private static List<XElement> GetElements(XDocument doc, string elementName)
	    {
		    List<XElement> elements = new List<XElement>();
		    foreach (var node in doc.DescendantNodes())
		    {
			    if (node is XElement)
			    {
				    XElement element = (XElement) node;
				    if (element.Name.LocalName.Equals(elementName))
				    {
					    elements.Add(element);
				    }
			    }
		    }
		    return elements;
	    }
    }
}
