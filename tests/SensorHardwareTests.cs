/*
 * Exercises the sensor hardware and channel presenters against pseudo-terminal ports that are
 * listed in the FTDI_DEVICES environment variable. The first test scans with a ZFM2 entry and an
 * unrelated serial entry. It checks that only the ZFM2 is kept and connected, and that selecting
 * it publishes a SensorSelectedMessage carrying its port and serial. The second test scripts the
 * port's replies so that the channel presenter finds channels 3 and 5 once a sensor selection is
 * published. It then saves, reloads and looks up channels through ChannelJsonRepository.
 * EventAggregator.Instance and the environment variable are process-wide, so each test sets its
 * own device list and drops its subscription in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraraRia;
using DraraRia.BusinessLogic;
using DraraRia.Events;
using DraraRia.Model;
using DraraRia.Presenters;
using DraraRia.Views;
using Xunit;

namespace Tests
{
    public class SensorHardwareTests
    {
        /// <summary>
        /// The view stub reports this path as the selected port, and the second test opens its Pty
        /// on it, so the selected port and the answering port are the same.
        /// </summary>
        const string Port = "/dev/ttyUSB20";

        /// <summary>
        /// Keeps whatever SetSensors receives so the test can compare it with the value Scan
        /// returns, and always reports the fixed port and ZFM2 description as the selection.
        /// </summary>
        class SensorHardwareView : ISensorHardwareView
        {
            public SensorHardware Sensors;
            public void SetSensors(SensorHardware sh) { Sensors = sh; }
            public string SelectedPortString { get { return Port; } }
            public string SelectedDescription { get { return "ValdeVex ZFM2"; } }
            public SensorHardwarePresenter Presenter { set { } }
        }

        /// <summary>
        /// Auto-properties let the presenter's writes, such as ChannelList, be read back by the
        /// assertions; the remaining members do nothing.
        /// </summary>
        class ChannelDetailsView : IChannelDetailsView
        {
            public IList<string> ChannelList { get; set; }
            public void ButtonsEnabled(bool state) { }
            public void ChannelListVisible(bool state) { }
            public int SelectedChannel { get; set; }
            public string SerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            public string Description { get; set; }
            public string ChannelNumberString { get; set; }
            public string PingResult { set { } }
            public ChannelDetailsPresenter Presenter { set { } }
            public SynchronizationContext Context { get { return null; } }
        }

        [Fact]
        public void ScanFindsOnlyTheZfm2DeviceAndItsSelectionIsPublished()
        {
            using (var zfm2 = new Pty(Port))
            using (var other = new Pty())
            {
                // Entries are separated by ';' and each holds description, serial number and port
                // path separated by '|'; the assertions below expect "Z1" back as the FTDI serial
                // number.
                Environment.SetEnvironmentVariable("FTDI_DEVICES",
                    "ValdeVex ZFM2|Z1|" + zfm2.PortPath + ";USB Serial|O1|" + other.PortPath);
                var service = new SensorHardwareService();
                var view = new SensorHardwareView();
                var presenter = new SensorHardwarePresenter(view, service);
                HardwareDevice published = null;
                Action<SensorSelectedMessage> onSelected = m => published = m.SelectedHardwareDevice;
                // The aggregator is a shared singleton, so the handler is removed in finally to
                // keep later publishes from other tests out of this local.
                EventAggregator.Instance.Subscribe(onSelected);
                try
                {
                    SensorHardware found = presenter.Scan();
                    // The one sensor found is connected before it is selected.
                    Assert.True(service.SensorIsConnected());
                    presenter.OnSensorHardwareSelectionChanged(view.SelectedPortString, view.SelectedDescription);

                    // Scan returns the same object it handed to the view.
                    Assert.Same(found, view.Sensors);
                    // The "USB Serial" entry is dropped, leaving one device.
                    Assert.Equal(new[] { "ValdeVex ZFM2" }, found.Sensors.Select(d => d.Description));
                    Assert.NotNull(service.Zfm2);
                    Assert.Equal(Port, published.PortString);
                    Assert.Equal("Z1", published.FtdiSerialNumber);

                    // A channel the sensor does not have is not selected.
                    service.Zfm2.AddChannel(new SensorChannel(3, Port, "ValdeVex ZFM2"));
                    // Only channel 3 was added, so selecting 4 returns false and leaves no channel
                    // selected.
                    Assert.False(service.SetSelectedChannel(4));
                    Assert.Null(service.SelectedChannel);
                }
                finally
                {
                    EventAggregator.Instance.Unsubscribe(onSelected);
                }
            }
        }

        [Fact]
        public void Zfm2ChannelsAreEnumeratedSelectedAndSavedForReload()
        {
            using (var pty = new Pty(Port))
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "ValdeVex ZFM2|Z1|" + Port);
                // Packets look like "~png3:..."; the substring runs from index 4 up to the ':', so
                // "~png3:" yields "3". Only a ses on channel 0 and a png on channels 3 or 5 get an
                // echoing reply, and every other packet gets a bare line.
                pty.Answer(packet =>
                {
                    string channel = packet.Substring(4, packet.IndexOf(':') - 4);
                    if (packet.StartsWith("~ses") && channel == "0")
                        return "$0ses\r\n";
                    if (packet.StartsWith("~png") && (channel == "3" || channel == "5"))
                        return "$" + channel + "png\r\n";
                    return "\r\n";
                });
                var service = new SensorHardwareService();
                service.ScanForSensorHardware();
                service.SetSelectedDevice(Port);
                var view = new ChannelDetailsView();
                var presenter = new ChannelDetailsPresenter(view, service);
                SensorChannel selected = null;
                Action<ChannelSelectedMessage> onSelected = m => selected = m.Channel;
                EventAggregator.Instance.Subscribe(onSelected);
                try
                {
                    // The presenter handles this message by filling ChannelList, which the
                    // assertion below depends on.
                    EventAggregator.Instance.Publish(new SensorSelectedMessage(service.SelectedDevice()));
                    // Selecting channel 5 publishes a ChannelSelectedMessage, which onSelected
                    // captures.
                    presenter.OnChannelSelected(5);

                    Assert.Equal(new[] { "3", "5" }, view.ChannelList);
                    Assert.Equal(5, selected.ChannelNumber);

                    // A second repository with the same tag reads what the first one wrote.
                    new ChannelJsonRepository("SensorHardwareTests").SaveChannels(service.Channels);
                    var reloaded = new ChannelJsonRepository("SensorHardwareTests").Channels;

                    Assert.Equal(new int?[] { 3, 5 }, reloaded.Select(ch => ch.ChannelNumber));
                    Assert.All(reloaded, ch => Assert.Equal(Port, ch.Connection.PortString));
                    Assert.All(reloaded, ch => Assert.Equal("ValdeVex ZFM2", ch.Connection.Description));

                    // A tag with no file yet starts with no channels; a save that cannot write (a
                    // folder where the file goes) is reported; a number not in the list gives none.
                    string tag = "SensorHardwareTests-" + Guid.NewGuid().ToString("N");
                    // A fresh Guid tag guarantees no earlier file, and creating a directory at the
                    // file's own path makes the save fail.
                    string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "Gen3Mini", tag + ".json");
                    System.IO.Directory.CreateDirectory(path);
                    var repository = new ChannelJsonRepository(tag);
                    repository.AddChannel(service.Channels[1]);
                    Assert.Equal(new int?[] { 5 }, repository.Channels.Select(ch => ch.ChannelNumber));
                    Assert.False(repository.SaveChannels(service.Channels));
                    Assert.False(repository.Exists);
                    // Channel 3 is found although only 5 was added, so lookups see the list passed
                    // to the failed save.
                    Assert.Equal(3, repository.GetChannel(3).ChannelNumber);
                    Assert.Null(repository.GetChannel(4));
                    // Removes the directory from the user's application data folder.
                    System.IO.Directory.Delete(path);
                }
                finally
                {
                    EventAggregator.Instance.Unsubscribe(onSelected);
                    // The presenter stays subscribed for good; without a sensor its handler
                    // returns at once instead of enumerating a port that is gone.
                    typeof(SensorHardwareService).GetProperty("Zfm2").SetValue(service, null);
                }
            }
        }
    }
}
