using System.Collections.Generic;
using System.Linq;

namespace DraraRia
{
    /// <summary>
    /// The ValdeVex sensors attached through FTDI, found when the instance is created.
    /// </summary>
    public class SensorHardware
    {
        public List<HardwareDevice> Sensors { get; private set; }

        public SensorHardware()
        {
            Sensors = HardwareDevice.ScanForFtdiDevices()
                                    .Where(device => SensorCategory(device) != eSensorCategory.Unknown)
                                    .ToList();
        }

        /// <summary>
        /// Tells the sensor kind from the device description. "ZFM2" is tested before "ZFM", which
        /// it contains.
        /// </summary>
        public static eSensorCategory SensorCategory(HardwareDevice device)
        {
            string description = device.Description ?? "";
            if (description.Contains("ZFM2") || description.Contains("Z3M"))
            {
                return eSensorCategory.Zfm2;
            }
            if (description.Contains("TFM"))
            {
                return eSensorCategory.Tfm;
            }
            if (description.Contains("ZFM"))
            {
                return eSensorCategory.Zfm;
            }
            return eSensorCategory.Unknown;
        }
    }
}
