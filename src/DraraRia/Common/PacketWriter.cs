/*
 * Appends string packets to the JSON-array file that a PacketReader of the same name consumes,
 * under LockManager's per-file lock. Creating a writer makes the folder and resets the file to an
 * empty array. The writer should therefore exist before any reader polls, and packets left from
 * before are discarded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace DraraRia.Common
{
    public class PacketWriter
    {
        static readonly string streamFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeVex", "Gen3Mini");
        List<string> packets;
        public uint Count = 0;

        string filePath = "";
        string jsonPackets = "";

        public PacketWriter(string name)
        {
            filePath = Path.Combine(streamFolder, name + ".json");
            Directory.CreateDirectory(streamFolder);

            packets = new List<string>();

            LockManager.GetLock(filePath, () =>
            {
                jsonPackets = JsonConvert.SerializeObject(packets);
                File.WriteAllText(filePath, jsonPackets);
            });
        }

        /// <summary>
        /// Returns true once the file holds the new packet; any failure to read, parse or write is
        /// caught and returned as false.
        /// </summary>
        public bool Write(string pkt)
        {
            bool success = false;

            try
            {
                LockManager.GetLock(filePath, () =>
                {
                    try
                    {
                        // Appended to the queue as it stands in the file, without the packets
                        // that a reader has already taken.
                        packets = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(filePath));
                        packets.Add(pkt);
                        jsonPackets = JsonConvert.SerializeObject(packets);
                        File.WriteAllText(filePath, jsonPackets);
                        success = true;
                    }
                    catch
                    {
                        throw;
                    }
                });
            }
            catch
            {
                success = false;
            }

            return success;
        }
    }




}
