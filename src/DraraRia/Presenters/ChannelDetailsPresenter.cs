/*
 * Works between the message bus, the sensor hardware service and the channel view. On
 * SensorSelectedMessage it enumerates the ZFM2's channels, stores them on the service and shows
 * their numbers. OnChannelSelected then asks the service to select a channel; only if that
 * succeeds does it fill the view and publish ChannelSelectedMessage. The service holds the channel
 * list between these two steps.
 */
using System.Linq;
using DraraRia.BusinessLogic;
using DraraRia.Events;
using DraraRia.Views;
using Slf;

namespace DraraRia.Presenters
{
    /// <summary>
    /// Lists the channels of the selected ZFM2 sensor and tells the rest of the application which
    /// channel the user picks.
    /// </summary>
    public class ChannelDetailsPresenter
    {
        private readonly IChannelDetailsView _channelDetailsView;
        private readonly ISensorHardwareService _sensorHardwareService;

        public ChannelDetailsPresenter(IChannelDetailsView channelDetailsView, ISensorHardwareService sensorHardwareService)
        {
            _channelDetailsView = channelDetailsView;
            _sensorHardwareService = sensorHardwareService;

            // The presenter hands itself to the view, so the view can call OnChannelSelected.
            channelDetailsView.Presenter = this;

            // The subscription starts in the constructor, so this presenter must exist before a
            // sensor is selected. The message's content is ignored; the sensor is taken from the
            // service.
            EventAggregator.Instance.Subscribe<SensorSelectedMessage>(m => OnSensorSelected());
        }

        void OnSensorSelected()
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnSensorSelected"));

            Zfm2Sensor zfm2 = _sensorHardwareService.Zfm2;
            if (zfm2 == null)
            {
                // When there is no ZFM2, the stored channels and the view are left unchanged.
                return;
            }

            zfm2.EnumerateChannels();
            _sensorHardwareService.Channels = zfm2.GetChannelList();
            // Channel numbers are shown as strings, for example "1" and "2", which Program parses
            // back.
            _channelDetailsView.ChannelList = _sensorHardwareService.Channels.Select(ch => ch.ChannelNumber.ToString()).ToList();
        }

        /// <summary>
        /// Called by the view when the user picks a channel.
        /// </summary>
        public void OnChannelSelected(int channelNumber)
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnChannelSelected"));

            // When selection fails, nothing in the view changes and nothing is published.
            if (_sensorHardwareService.SetSelectedChannel(channelNumber))
            {
                SensorChannel channel = _sensorHardwareService.SelectedChannel;
                _channelDetailsView.SelectedChannel = channelNumber;
                _channelDetailsView.ChannelNumberString = channel.ChannelNumber.ToString();
                _channelDetailsView.Description = channel.ConnectionDescription;
                _channelDetailsView.SerialNumber = channel.Connection.FtdiSerialNumber;

                EventAggregator.Instance.Publish(new ChannelSelectedMessage(channel));
            }
        }

        private static readonly ILogger log = LoggerService.GetLogger();
    }
}
