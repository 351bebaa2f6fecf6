/*
 * Takes packets in order from a named queue. The queue is a JSON array of strings in a file under
 * the local application data folder, the same file that a PacketWriter of the same name creates
 * and appends to. Both sides go through LockManager with the same path, which orders their file
 * access within one process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DraraRia.Common
{
    public class PacketReader
    {
        static readonly string streamFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "Gen3Mini");
        List<string> packets;

        string filePath = "";
        string jsonPackets = "";
        public uint Count = 0;

        public PacketReader(string name)
        {
            filePath = Path.Combine(streamFolder, name + ".json");
        }

        public string ReadNext()
        {
            // For a file holding ["a","b"], this returns "a" and rewrites the file as ["b"]; an
            // empty array gives an empty string and leaves the file untouched.
            string pkt = "";

            try
            {
                // The read and the write-back share one lock, so no writer can change the file
                // in between.
                LockManager.GetLock(filePath, () =>
                {
                    jsonPackets = File.ReadAllText(filePath);

                    packets = JsonConvert.DeserializeObject<List<string>>(jsonPackets);

                    if (packets.Count > 0)
                    {
                        pkt = packets.First();
                        packets.RemoveAt(0);

                        jsonPackets = JsonConvert.SerializeObject(packets);

                        File.WriteAllText(filePath, jsonPackets);
                    }
                });

                return pkt;
            }
            catch
            {
                // A packet taken but not written back stays in the file, so it is not returned.
                return "";
            }
        }

        public bool Available()
        {
            LockManager.GetLock(filePath, () =>
            {
                jsonPackets = File.ReadAllText(filePath);
            });

            // Only the read is done under the lock; parsing and counting use the text already
            // taken. Unlike ReadNext, a missing file or bad JSON throws to the caller here.
            packets = JsonConvert.DeserializeObject<List<string>>(jsonPackets);

            return packets.Count > 0;
        }
    }
}
