/*
 * Tests reading a SigmaDSP schematic XML from test data: block names as JSON, optionally filtered
 * by algorithm type, parameter names per block, IC-and-address lookups, SineTone addresses and the
 * flat parameter list. A small hand-written schematic shows that a module without parameters adds
 * none. SigmaDspSchematic's name and register list are also checked. A DCInputEntry is read and
 * written over a pseudo-terminal whose scripted replies keep the written value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraraRia;
using Xunit;

namespace Tests
{
    public class SigmaDspTests
    {
        static readonly string schematicPath = Pty.OutputPath("data", "sigmadsp", "Schematic.xml");

        [Fact]
        public void SchematicIsReadByBlockParameterAndByXPath()
        {
            var schematic = new Schematic(schematicPath);

            Assert.Equal("[\"DC1\",\"Tone1\",\"Gain1\"]", schematic.BlockNamesAsJson());
            Assert.Equal("[\"Tone1\"]", schematic.BlockNamesAsJson(AlgType.sin_lookupAlg1940));
            Assert.Equal(new[] { "sin_lookupAlg19401mask", "sin_lookupAlg19401increment", "sin_lookupAlg19401ison" },
                schematic.ParameterNamesForBlock("Tone1"));
            // "2,40" is IC 2 and address 40 of Gain1's target parameter.
            Assert.Equal("2,40", schematic.ParameterIcNumberAndAddressAsCsv("Gain1", "Gain1940AlgNS1target"));
            // That parameter belongs to Gain1, so asking for it under Tone1 gives an empty string.
            Assert.Equal("", schematic.ParameterIcNumberAndAddressAsCsv("Tone1", "Gain1940AlgNS1target"));
            var tone = new SineTone(schematic, "Tone1");
            // These match the increment and ison addresses, 22 and 23, in the list below.
            Assert.Equal(new uint[] { 22, 23 }, new[] { tone.Increment.Address, tone.IsOn.Address });

            Assert.Equal(new[] { "DC1 DCInpAlg1 20", "Tone1 sin_lookupAlg19401mask 21", "Tone1 sin_lookupAlg19401increment 22",
                                 "Tone1 sin_lookupAlg19401ison 23", "Gain1 Gain1940AlgNS1target 40" },
                SigmaDsp.XmlParameters(schematicPath).Select(p => p.BlockName + " " + p.Name + " " + p.Address));
            // A block without parameters adds none.
            string path = Path.Combine(Pty.TempFolder(), "Schematic.xml");
            // Mute1 has an Algorithm but no ModuleParameter, so only DC1's parameter comes out.
            File.WriteAllText(path, "<Schematic><IC><Module><CellName>Mute1</CellName><Algorithm><AlgoName>MuteAlg</AlgoName></Algorithm></Module>"
                + "<Module><CellName>DC1</CellName><Algorithm><ModuleParameter><Name>DCInpAlg1</Name><Address>20</Address><Size>4</Size>"
                + "</ModuleParameter></Algorithm></Module></IC></Schematic>");
            Assert.Equal(new[] { "DC1 DCInpAlg1 20" }, SigmaDsp.XmlParameters(path).Select(p => p.BlockName + " " + p.Name + " " + p.Address));
            // The last IC names the schematic; only the reserved registers are kept.
            var dsp = new SigmaDspSchematic(schematicPath);
            Assert.Equal("IC 2 ADAU1452", dsp.Name + " " + dsp.DspType);
            Assert.Equal(new[] { "__MAJOR_VERSION__", "__CUSTOMER_ID__" }, dsp.Registers.Select(r => r.Name));
        }

        [Fact]
        public void DcInputEntryValueIsSafeloadWrittenThenReadBack()
        {
            using (var pty = new Pty())
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "ValdeVex ZFM2|S1|" + pty.PortPath);
                var packets = new List<string>();
                string dcValue = "7";
                // Records every packet in order and keeps the last safeload value so later reads
                // return it.
                pty.Answer(packet =>
                {
                    packets.Add(packet);
                    // "~slw1:1,20,1234" writes IC 1 address 20, "~dsr1:1,20" reads it.
                    string[] fields = packet.Substring(packet.IndexOf(':') + 1).Split(',');
                    if (packet.StartsWith("~slw"))
                        dcValue = fields[2];
                    // The reply is "$1" plus the three-letter command, with the stored value
                    // appended for reads; the first "~dsr1:1,20" gets "$1dsr7".
                    return "$1" + packet.Substring(1, 3) + (packet.StartsWith("~dsr") ? dcValue : "") + "\r\n";
                });
                var channel = new SensorChannel(1, "port", "ValdeVex ZFM2");

                var entry = new DCInputEntry(channel, new Schematic(schematicPath), "DC1");
                // The getter sends a dsr read and returns the scripted 7.
                Assert.Equal(7u, entry.Value);
                entry.Value = 1234;

                Assert.Equal(1234u, entry.Value);
                // Each read of Value sends a fresh dsr, and the write goes out as a single
                // safeload between the two reads.
                Assert.Equal(new[] { "~dsr1:1,20", "~slw1:1,20,1234", "~dsr1:1,20" }, packets);
            }
        }
    }
}
