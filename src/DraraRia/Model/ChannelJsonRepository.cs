/*
 * Keeps a list of sensor channels and persists it as a serialized Zfm2Sensor in a JSON file named
 * after the tag, under the local application data folder. The constructor loads the file when it
 * is present. Every change through AddChannel, RemoveChannel, ClearAllChannels or SaveChannels
 * rebuilds the sensor's channels from the list and writes the whole file again. Exists reports
 * whether the file was there at construction or has been saved since.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraraRia.Model
{
    public class ChannelJsonRepository : IChannelRepository
    {
        private readonly string _jsonFilePath;
        private bool _exists { get; set; }
        private List<SensorChannel> _channels = new List<SensorChannel>();
        private Zfm2Sensor _zfm2Sensor;

        private string JsonFilePath(string tag)
        {
            // For the tag "ch" this gives <LocalApplicationData>\ValdeVex\Gen3Mini\ch.json, the
            // folder that the packet reader and writer also use.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "Gen3Mini", tag + ".json");
        }

        private bool exists()
        {
            bool retVal = false;

            if (File.Exists(_jsonFilePath))
            {
                retVal = true;
            }

            return retVal;
        }

        public bool Exists
        {
            get { return _exists;  }
        }

        public ChannelJsonRepository(string tag)
        {
            //  Need to pre-construct the Zfm2Sensor so that the JsonConvertor will 
            //  work with the Zfm2Sensor class
            _zfm2Sensor = new Zfm2Sensor();

            _jsonFilePath = JsonFilePath(tag);
            _exists = exists();

            // When the file is missing, _channels stays empty until channels are added or saved.
            if (_exists)
            {
                string jsonString = File.ReadAllText(_jsonFilePath);
                // The instance created above is replaced by the deserialized one, which later
                // saves reuse.
                _zfm2Sensor = Zfm2Sensor.Deserialize(jsonString); ;
                _channels = _zfm2Sensor.GetChannelList();
            }
        }

        /// <summary>
        /// Creates the folder when needed and reports any serialization or write failure as false.
        /// </summary>
        public bool Save(Zfm2Sensor zfm2)
        {
            bool retval = false;
            try
            {
                string jsonString = zfm2.Serialize();
                Directory.CreateDirectory(Path.GetDirectoryName(_jsonFilePath));
                File.WriteAllText(_jsonFilePath, jsonString);
                retval = true;
            }
            catch { }
            return retval;
        }

        public bool SaveChannels(IList<SensorChannel> channels)
        {
            // _channels becomes a copy, so later changes to the caller's list are not seen here.
            _channels = channels.ToList();

            _zfm2Sensor.ClearChannels();

            foreach (var ch in channels)
            {
                _zfm2Sensor.AddChannel(ch);
            }


            bool retval = false;
            try
            {
                // Save swallows its own exceptions and reports them as false.
                if (Save(_zfm2Sensor))
                {
                    // Exists turns true only after a successful write; a failed save still keeps
                    // the new list in memory and returns false.
                    _exists = true;
                    retval = true;
                }
            }
            catch
            {
                retval = false;
            }

            return retval;
        }

        public IList<SensorChannel> Channels
        {
            get { return _channels; }
            // Setting the list copies it without saving; the file changes only on the next save.
            set { _channels = value.ToList(); }
        }

        public void ClearAllChannels()
        {
            _channels.Clear();
            SaveChannels(_channels);
        }

        public void AddChannel(SensorChannel ch)
        {
            _channels.Add(ch);
            SaveChannels(_channels);
        }

        public void RemoveChannel(SensorChannel ch)
        {
            // Remove takes out the first item equal to ch and does nothing if ch is absent; the
            // file is rewritten either way.
            _channels.Remove(ch);
            SaveChannels(_channels);
        }

        /// <summary>
        /// Returns null when no number matches.
        /// </summary>
        public SensorChannel GetChannel(int channelNumber)
        {
            // When channel numbers repeat, the first match in list order is returned.
            SensorChannel myChannel = null;

            for (int i = 0; i < _channels.Count; i++)
            {
                if (_channels[i].ChannelNumber == channelNumber)
                {
                    myChannel = _channels[i];
                    break;
                }
            }

            return myChannel;
        }


    }
}
