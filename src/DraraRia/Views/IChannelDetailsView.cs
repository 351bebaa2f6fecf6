/*
 * View contract for channel details: the channel list and selection, device text fields, a ping
 * result and button state. Context exposes the view's SynchronizationContext for posting updates
 * onto its thread.
 */
using System.Collections.Generic;
using System.Threading;

using DraraRia.Presenters;

namespace DraraRia.Views
{
    public interface IChannelDetailsView
    {
		IList<string> ChannelList { get; set; }
		void ButtonsEnabled(bool state);
        void ChannelListVisible(bool state);
		int SelectedChannel { get; set; }
		string SerialNumber { get; set; }
		string FirmwareVersion { get; set; }
		string Description { get; set; }
		string ChannelNumberString { get; set; }
		string PingResult { set; }
		ChannelDetailsPresenter Presenter { set; }
        SynchronizationContext Context { get; }

    }

}
