using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;

/// <summary>
/// Functions and classes necessary for sending commands to and communicating with
/// a ValdeVex sensor via RS232.  Also contains functions and classes for extracting
/// information from a Sigmastudio XML Register Map File - these are called SigmaDSP
/// functions and classes.
/// </summary>
namespace DraraRia
{
	[Obsolete("Please use Schematic in SigmaDspXml.cs")]
	public class SigmaDspSchematic
	{

		public string Name { get; set; }
		public string DspType { get; set; }
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Id { get; set; }

		public List<Cell> Cells { get; set; }
		public List<Register> Registers { get; set; }

		public SigmaDspSchematic(string xmlFilePath)
		{
			var d = new XmlDocument();
			d.Load(xmlFilePath);
			var schematicNode = d.DocumentElement.SelectNodes("/Schematic/IC");
			// Both branches do the same work. With no IC node neither branch runs, so Name,
			// DspType and Registers stay null.
			if (schematicNode.Count > 1)
			{
				Name = "";
				DspType = "";

				// With several ICs, each one overwrites Name and DspType, so the last IC that
				// carries a PartNumber or Name wins.
				foreach (XmlNode ic in schematicNode)
				{
					if (ic.SelectSingleNode("PartNumber") != null)
					{
						DspType = ic.SelectSingleNode("PartNumber").InnerText;
					}

					if (ic.SelectSingleNode("Name") != null)
					{
						Name = ic.SelectSingleNode("Name").InnerText;
					}
				}

				var cellsNode = d.DocumentElement.SelectNodes("/Schematic/IC/Register");
				Registers = new List<Register>();
				// Only five reserved register names are kept, and only by name; no address or data
				// is read. A name found under several ICs is added once for each occurrence.
				foreach (XmlNode cNode in cellsNode)
				{
					if (cNode != null)
					{
						const string ustaddrName = "__CUSTOMER_ID__";
						// A Register node without a Name child makes the indexer return null, and
						// reading InnerText then throws.
						if (ustaddrName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = ustaddrName };
							Registers.Add(reg);
						}
					}


					if (cNode != null)
					{
						const string majverName = "__MAJOR_VERSION__";
						if (majverName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = majverName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string minverName = "__MINOR_VERSION__";
						if (minverName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = minverName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string safeloadDataName = "__SafeLoad_Module__data_SafeLoad";
						if (safeloadDataName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = safeloadDataName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string safeloadAddressName = "__SafeLoad_Module__address_SafeLoad";
						if (safeloadAddressName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = safeloadAddressName };
							Registers.Add(reg);
						}
					}
				}
			}
			else if (schematicNode.Count == 1)
			{
				Name = "";
				DspType = "";

				foreach (XmlNode ic in schematicNode)
				{
					if (ic.SelectSingleNode("PartNumber") != null)
					{
						DspType = ic.SelectSingleNode("PartNumber").InnerText;
					}

					if (ic.SelectSingleNode("Name") != null)
					{
						Name = ic.SelectSingleNode("Name").InnerText;
					}
				}

				var cellsNode = d.DocumentElement.SelectNodes("/Schematic/IC/Register");
				Registers = new List<Register>();
				foreach (XmlNode cNode in cellsNode)
				{
					if (cNode != null)
					{
						const string ustaddrName = "__CUSTOMER_ID__";
						if (ustaddrName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = ustaddrName };
							Registers.Add(reg);
						}
					}


					if (cNode != null)
					{
						const string majverName = "__MAJOR_VERSION__";
						if (majverName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = majverName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string minverName = "__MINOR_VERSION__";
						if (minverName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = minverName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string safeloadDataName = "__SafeLoad_Module__data_SafeLoad";
						if (safeloadDataName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = safeloadDataName };
							Registers.Add(reg);
						}
					}

					if (cNode != null)
					{
						const string safeloadAddressName = "__SafeLoad_Module__address_SafeLoad";
						if (safeloadAddressName == cNode["Name"].InnerText)
						{
							var reg = new Register { Name = safeloadAddressName };
							Registers.Add(reg);
						}
					}
				}
			}
		}
	}

	public class SigmaParameter
	{
		public String Type;
		public String ValueString;
		public String Name { get; set; }
		public int Address { get; set; }
		public int SizeInBytes { get; set; }
		public uint Index { get; set; }
		public int DefaultValue { get; set; }
		public int ValueInt { get; set; }
		public double ValueFxpt { get; set; }
		public Double Value { get; set; }
		public String BlockName { get; set; }
		public SigmaParameter()
		{
			// No explicit initializaton.
		}

		/// <summary>
		/// Type, ValueString, SizeInBytes, Value and BlockName keep their defaults here.
		/// </summary>
		public SigmaParameter(string parname, int celladdr, uint idx, int defVal,
			int valInt, double valFxpt)
		{
			Name = parname;
			Address = celladdr;
			Index = idx;
			DefaultValue = defVal;
			ValueInt = valInt;
			ValueFxpt = valFxpt;
		}
	}

	public class SigmaAlgorithm
	{
		public String AlgoName;
		public String DetailedName;
		public String Description;
		public SigmaParameter Parameter;
		public List<SigmaParameter> Parameters;

		public SigmaAlgorithm()
		{
		}
	}

	[Obsolete("Does not handle multiple DSPs.   Use Schematic in SigmaDspXml.cs")]
	public class SigmaDsp
	{
		/// <summary>
		/// Used to complile a list of parameter classes using an output XML file from
		/// Analog Devices with a .dspproj extension.
		/// </summary>
		/// <param name="xmlFilePath"></param>
		/// <returns></returns>
		public static List<SigmaParameter> XmlParameters(string xmlFilePath)
		{
			var d = new XmlDocument();
			d.Load(xmlFilePath);
			var moduleNodeList = d.DocumentElement.SelectNodes("/Schematic/IC/Module");
			var parList = new List<SigmaParameter>();
			foreach (XmlNode moduleNode in moduleNodeList)
			{
				var algorithmNode = moduleNode.SelectSingleNode("Algorithm");
				if (algorithmNode != null)
				{
					// Only the first ModuleParameter is checked for children. If it has any, every
					// ModuleParameter is read. An Algorithm without a ModuleParameter adds none.
					if (algorithmNode["ModuleParameter"]?.HasChildNodes == true)
					{
						var parameterNodeList = algorithmNode.SelectNodes("ModuleParameter");
						foreach (XmlNode reg in parameterNodeList)
						{
							var parameter = new SigmaParameter();
							parameter.Name = reg.SelectSingleNode("Name").InnerText;
							// Address and Size must be decimal text, or Convert.ToInt32 throws
							// FormatException.
							parameter.Address = Convert.ToInt32(reg.SelectSingleNode("Address").InnerText);
							parameter.SizeInBytes = Convert.ToInt32(reg.SelectSingleNode("Size").InnerText);
							// The parameter's parent is the Algorithm and its parent is the
							// Module, whose CellName becomes BlockName.
							parameter.BlockName = reg.ParentNode.ParentNode.SelectSingleNode("CellName").InnerText;

							parList.Add(parameter);
						}
					}
				}
			}
			return parList;
		}
	}

	/// <summary>
	/// Gives access to the two adjustable parameters of a sine tone block:
	/// IsOn, whether or not the tone is on, and Increment.
	/// </summary>
	/// <remarks>
	/// The parameters are located through the Schematic XML.
	/// </remarks>
	public class SineTone
	{
		private string _incrementName;
		private string _isonName;
		public string Name;
		public int IcNumber;
		public BlockParameter Increment { get; private set; }
		public BlockParameter IsOn { get; private set; }

		public SineTone(Schematic schematic, string cellName)
		{
			var pars = schematic.ParameterNamesForBlock(cellName);
			// Contains is ordinal and case-sensitive. The first parameter name holding "increment"
			// is taken, or null if there is none.
			_incrementName =
				pars.Where(pn => pn.Contains("increment")).FirstOrDefault();
			// The CSV is read as "icNumber,address", so "0,16" gives IcNumber 0 and address 16.
			var parameters = schematic.ParameterIcNumberAndAddressAsCsv(cellName,
				_incrementName).Split(',');
			IcNumber = UInt16.Parse(parameters[0]);
			uint address = UInt32.Parse(parameters[1]);

			Increment = new BlockParameter()
			{
				Name = _incrementName,
				Address = address,
				IcNumber = IcNumber
			};

			_isonName =
				pars.Where(pn => pn.Contains("ison")).FirstOrDefault();
			parameters = schematic.ParameterIcNumberAndAddressAsCsv(cellName,
			_isonName).Split(',');
			// This overwrites the IcNumber taken from Increment, so the field ends up holding the
			// IsOn parameter's IC number.
			IcNumber = UInt16.Parse(parameters[0]);
			address = UInt32.Parse(parameters[1]);

			IsOn = new BlockParameter()
			{
				Name = _isonName,
				Address = address,
				IcNumber = IcNumber
			};
		}
	}

	public class DCInputEntry
	{
		private string _dcInpAlgName;
		ushort icNumber;
		uint address;
		uint dcInputValue;
		SensorChannel sensorChannel;
		public string DcInpAlgName
		{
			get { return _dcInpAlgName; }
			private set { ; }
		}

		BlockParameter dcInpAlgValue;
		public uint Value
		{
			// Returns the value cached at the last read, with no hardware access. In an unchecked
			// context the cast keeps the bits, so a stored -1 reads as 4294967295.
			get { return (uint)dcInpAlgValue.ValueInt; }
			set
			{
				// Writes through safeload and then reads back, so the getter reports what the DSP
				// holds rather than the value that was requested.
				sensorChannel.SafeloadWrite(icNumber, address, value);
				dcInpAlgValue.ValueInt = (int)sensorChannel.DspDirectRead(icNumber, address);
			}
		}
		public DCInputEntry(SensorChannel channel, Schematic schematic, string cellName)
		{
			sensorChannel = channel;
			var pars = schematic.ParameterNamesForBlock(cellName);
			_dcInpAlgName =
				pars.Where(pn => pn.Contains("DCInpAlg")).FirstOrDefault();
			var parameters = schematic.ParameterIcNumberAndAddressAsCsv(cellName,
				_dcInpAlgName).Split(',');
			icNumber = UInt16.Parse(parameters[0]);
			address = UInt32.Parse(parameters[1]);

			dcInpAlgValue = new BlockParameter()
			{
				Name = _dcInpAlgName,
				Address = address,
				IcNumber = icNumber
			};
			// Reads the current value once so that Value is valid before any write.
			dcInpAlgValue.ValueInt = (int)sensorChannel.DspDirectRead(icNumber, address);
		}
	}

	/// <summary>
	/// Binds the same "DCInpAlg" parameter and behaves the same way as DCInputEntry.
	/// </summary>
	public class DspReadback
	{
		private string _dcInpAlgName;
		ushort icNumber;
		uint address;
		uint dcInputValue;
		SensorChannel sensorChannel;
		public string DcInpAlgName
		{
			get { return _dcInpAlgName; }
			private set { ; }
		}

		BlockParameter dcInpAlgValue;
		public uint Value
		{
			get { return (uint)dcInpAlgValue.ValueInt; }
			set
			{
				sensorChannel.SafeloadWrite(icNumber, address, value);
				dcInpAlgValue.ValueInt = (int)sensorChannel.DspDirectRead(icNumber, address);
			}
		}
		public DspReadback(SensorChannel channel, Schematic schematic, string cellName)
		{
			sensorChannel = channel;
			var pars = schematic.ParameterNamesForBlock(cellName);
			_dcInpAlgName =
				pars.Where(pn => pn.Contains("DCInpAlg")).FirstOrDefault();
			var parameters = schematic.ParameterIcNumberAndAddressAsCsv(cellName,
				_dcInpAlgName).Split(',');
			icNumber = UInt16.Parse(parameters[0]);
			address = UInt32.Parse(parameters[1]);

			dcInpAlgValue = new BlockParameter()
			{
				Name = _dcInpAlgName,
				Address = address,
				IcNumber = icNumber
			};
			dcInpAlgValue.ValueInt = (int)sensorChannel.DspDirectRead(icNumber, address);
		}
	}

	/// <summary>
	/// This class is designed to handle the TFM and ZFM single channel RF
	/// modulators (TFM = Trace Field Modulator, ZFM = Zero Field Modulator).
	/// </summary>
	public class TfmSensor : SensorChannel
	{
		/// <summary>
		/// Creates a sensor instance with the hardware description and port number.
		/// Magnetometer and port numbers are the same for a TFM sensor.
		/// </summary>
		/// <remarks>
		/// Note that when declaring Connection, we are setting the .PortName
		/// parameter to the string "COMx" where x is the port number.
		/// </remarks>
		/// <param name="magNumber"></param>
		/// <param name="portNumber"></param>
		/// <param name="description"></param>
		public TfmSensor(int magNumber, int portNumber, string description) : base (magNumber, portNumber, description)
		{
			// The port name is "COM" plus the number, so 3 gives "COM3".
			Connection = new HardwareDevice("COM" + portNumber.ToString(), description);
			Connection.PortNumber = portNumber;
			EchoIsExpected = true;
		}

		/// <summary>
		/// Constructor.  Empty channel.
		/// </summary>
		public TfmSensor() : base()
		{
			// Set in both constructors, so an empty channel also expects echo.
			EchoIsExpected = true;
		}

		/// <summary>
		/// Get the current data rate in baud.
		/// </summary>
		/// <returns></returns>
		public int DataRate()
		{
			var command = "drt";

			var intAnswer = sendCommandForIntResult(command, /*channel*/ null);
			// A missing answer is reported as 0, so callers cannot tell it apart from a real 0.
			if (intAnswer == null)
			{
				return 0;
			}
			return intAnswer.Value;

		}

		/// <summary>
		/// Sets the data rate to the desired value.
		/// </summary>
		/// <param name="rate"></param>
		public void DataRate(int rate)
		{
			var command = "drt";
			sendCommandSetIntValue(command, rate, /*channel*/ null);
		}

		public int StartupState()
		{
			var command = "sup";

			var intAnswer = sendCommandForIntResult(command, /*channel*/ null);
			if (intAnswer == null)
			{
				// As in DataRate, a missing answer reads as 0.
				return 0;
			}
			return intAnswer.Value;

		}

		/// <summary>
		/// Sets the sensor startup state to the desired value.
		/// </summary>
		/// <param name="state"></param>
		public void StartupState(int state)
		{
			var command = "sup";
			sendCommandSetIntValue(command, state, /*channel*/ null);
		}

		/// <summary>
		/// Sends the lock command.
		/// </summary>
		/// <param name="pwd"></param>
		/// <param name="channel"></param>
		/// <returns></returns>
		public bool Lock(string pwd = null, int? channel = null)
		{
			// A null password is sent as an empty string.
			return sendCommandSetStringValue("lck", pwd ?? string.Empty, channel);
		}

		///<summary>
		/// Reads the lock state.
		/// </summary>
		/// <param name="channel"></param>
		/// <returns>true if hardware locked.</returns>
		public bool IsLocked(int? channel = null)
		{
			var result = sendCommandForIntResult("lck", channel);
			// As in DataRate, a missing answer reads as 0. Any nonzero answer counts as locked.
			return (result ?? 0) != 0;
		}
	}

	public class VersionClass
	{
		public int Major { get; private set; }
		public int Minor { get; private set; }
		public int Fix { get; private set; }

		/// <summary>
		/// Private, so instances exist only inside VersionString, which yields "1.4.0".
		/// </summary>
		private VersionClass()
		{
			Major = 1;
			Minor = 4;
			Fix = 0;
		}
		public static string VersionString()
		{
			var v = new VersionClass();
			return v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Fix.ToString();
		}

		private static Slf.ILogger log = Slf.LoggerService.GetLogger();
	}

	public class Zfm2SensorDeviceException : Exception
	{
		public Zfm2SensorDeviceException() { }

		public Zfm2SensorDeviceException(string message)
				: base(message)
		{
		}

		public Zfm2SensorDeviceException(string message, Exception inner)
				: base(message, inner)
		{
		}

	}

	public class NoSerialPortAvailableError : Exception
	{
		/// <summary>
		/// The message is fixed, and no constructor takes one.
		/// </summary>
		public override string Message =>
			"No serial port available.";
	}

	public class ConnectionError : Exception
	{
		public override string Message =>
			"Disconnected or cannot connect to the device.";

	}
}
