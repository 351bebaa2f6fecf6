using DraraRia.BusinessLogic;
using DraraRia.Events;
using DraraRia.Views;
using Slf;

namespace DraraRia.Presenters
{
    /// <summary>
    /// Validates the firmware file the user picks and tells the rest of the application about it.
    /// </summary>
    public class FirmwarePresenter
    {
        private readonly IFirmwareView _firmwareView;
        private readonly IFirmwareService _firmwareService;

        public FirmwarePresenter(IFirmwareView firmwareView, IFirmwareService firmwareService)
        {
            _firmwareView = firmwareView;
            _firmwareService = firmwareService;

            firmwareView.Presenter = this;
        }

        /// <summary>
        /// Called by the view once a firmware file has been picked. Only a valid file is shown and
        /// published.
        /// </summary>
        public bool OnFirmwareSelected(string firmwarePath)
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnFirmwareSelected"));

            if (!_firmwareService.ValidateFirmware(firmwarePath))
            {
                log.Info("Firmware " + firmwarePath + " is not valid");
                return false;
            }

            _firmwareView.SetViewText(firmwarePath);
            EventAggregator.Instance.Publish(new FirmwareSelectedMessage(firmwarePath));
            return true;
        }

        private static readonly ILogger log = LoggerService.GetLogger();
    }
}
