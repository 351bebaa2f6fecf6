using System.Collections.Generic;
using System.IO;
using System.Linq;
using Slf;

namespace DraraRia
{
    /// <summary>
    /// Keeps the sensors of one type found by a scan in an .ini file: a [type] section with their
    /// Count, and a [type1], [type2], ... section for each one.
    /// </summary>
    public class ValdeVexConfig
    {
        private static ILogger log = LoggerService.GetLogger();

        private readonly string sensorType;
        private readonly IniFile ini;

        public ValdeVexConfig(string sensorType, string folder, string iniFileName)
        {
            this.sensorType = sensorType;
            ini = new IniFile(Path.Combine(folder, iniFileName));
        }

        /// <summary>
        /// Scans the FTDI devices for sensors of the given type ("ZFM", "TFM", "ZFM2") and, when
        /// writeConfig is set, writes them into the .ini file.
        /// </summary>
        public void ScanForSensors(string type, bool writeConfig)
        {
            List<HardwareDevice> sensors = HardwareDevice.ScanForFtdiDevices()
                .Where(device => SensorHardware.SensorCategory(device).ToString().ToUpper() == type.ToUpper())
                .ToList();
            log.Info("Found " + sensors.Count + " " + type + " sensors");

            if (writeConfig)
            {
                ini.Write("Count", sensors.Count.ToString(), type);
                for (int i = 0; i < sensors.Count; i++)
                {
                    string section = type + (i + 1);
                    ini.Write("PortString", sensors[i].PortString, section);
                    ini.Write("Description", sensors[i].Description, section);
                    ini.Write("SerialNumber", sensors[i].FtdiSerialNumber, section);
                }
            }
        }

        public List<ZfmSensor> ReadConfigZfm()
        {
            var sensors = new List<ZfmSensor>();
            int count;
            int.TryParse(ini.Read("Count", sensorType), out count);
            for (int i = 1; i <= count; i++)
            {
                string section = sensorType + i;
                sensors.Add(new ZfmSensor(null, ini.Read("PortString", section), ini.Read("SerialNumber", section), ini.Read("Description", section)));
            }
            return sensors;
        }
    }
}
