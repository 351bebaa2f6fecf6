/*
 * Links the sensor hardware view to ISensorHardwareService: it runs scans, applies the user's port
 * choice and tells the rest of the application about the selected device. Scan results arriving as
 * ScanForSensorsCompleteMessage are handed to the view, and a new selection is published as
 * SensorSelectedMessage.
 */
using System;
using System.Windows.Forms;
using FTD2XX_NET;
using DraraRia;
using DraraRia.Events;
using DraraRia.BusinessLogic;
using DraraRia.Views;
using DraraRia.Common;
using Slf;

namespace DraraRia.Presenters
{
    public class SensorHardwarePresenter
    {
        private readonly ISensorHardwareView sensorHardwareView;
        private readonly ISensorHardwareService sensorHardwareService;
        /// <summary>
        /// Static, so the result of the latest Scan is shared by all presenter instances.
        /// </summary>
        static SensorHardware _sensorHardware;

        public SensorHardwarePresenter(ISensorHardwareView sensorHardwareView, ISensorHardwareService sensorHardwareService)
        {
            this.sensorHardwareView = sensorHardwareView;
            this.sensorHardwareService = sensorHardwareService;
            sensorHardwareView.Presenter = this;

            EventAggregator.Instance.Subscribe<ScanForSensorsCompleteMessage>(m => UpdateSensorHardwareView(m.SensorHardware));
        }

        public SensorHardware Scan()
        {
            // Returns the scan result directly; this neither publishes a message nor updates the
            // view.
            _sensorHardware = sensorHardwareService.ScanForSensorHardware();

            return _sensorHardware;
        }

        public void OnSensorHardwareSelectionChanged(string selectedPortString, string selectedDescription)
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnSensorHardwareSelectionChanged"));

            log.Info("SensorHardwarePresenter procesing new selection: " + selectedPortString + "   " + selectedDescription);

            // An empty port string means nothing is selected and is ignored; the description is
            // only logged.
            if (selectedPortString != "")
            { 
                sensorHardwareService.SetSelectedDevice(selectedPortString);
                // The device is read back from the service after it is set, so only what the
                // service reports, which may be null, gets published.
                HardwareDevice newSelectedDevice = sensorHardwareService.SelectedDevice();

                // Broadcast the new device to the whole application so that any object can update themselves if needed.
                if (newSelectedDevice != null)
                { 
                    EventAggregator.Instance.Publish(new SensorSelectedMessage(newSelectedDevice));
                }

            }
        }

        public void UpdateSensorHardwareView(SensorHardware sh)
        {
            log.Info(Helpers.GetTraceMessage(" ", "UpdateSensorHardwareView"));

            // With a null or empty sensor list, the view keeps what it showed and only a log line
            // is written.
            if (sh.Sensors != null && sh.Sensors.Count > 0)
            {
                log.Info("Found " + sh.Sensors.Count.ToString() + " ValdeVex sensors, selecting the FIRST");

                // Configure UI for new sensor hardware scan.
                sensorHardwareView.SetSensors(sh);
            }
            else
            {
                log.Info("Scan complete, no wensors attached");

            }
        }


        private static readonly ILogger log = LoggerService.GetLogger();

    }
}
