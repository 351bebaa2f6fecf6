/*
 * Contract for storing sensor channels: saving a list, fetching one by id, checking existence and
 * clearing all.
 */
using System.Collections.Generic;

namespace DraraRia.Model
{
    public interface IChannelRepository
    {
        IList<SensorChannel> Channels { get; }
        bool SaveChannels(IList<SensorChannel> sensorChannels);
        SensorChannel GetChannel(int id);
        bool Exists { get; }
        void ClearAllChannels();
    }
}
