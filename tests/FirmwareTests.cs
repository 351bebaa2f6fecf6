/*
 * xUnit tests that run the firmware service and presenters against the sample firmware folder,
 * copied into a temporary folder. A pseudo-terminal from Pty plays the sensor's serial port, and
 * the serial test points the FTDI stub at it through FTDI_DEVICES. That test answers each packet
 * with a scripted reply, then checks both what the view shows and the exact packets sent. The
 * channel is selected by publishing ChannelSelectedMessage directly, with no sensor scan. The last
 * test checks SampleModel on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraraRia;
using DraraRia.BusinessLogic;
using DraraRia.Events;
using DraraRia.Model;
using DraraRia.Presenters;
using DraraRia.Views;
using Xunit;

namespace Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// Copies the firmware folder to a fresh temporary folder, with SymbolTable.xml made newer
        /// than the linker XML (an older table is deleted as stale), and returns the path of app.txt.
        /// </summary>
        static string CopyFirmware()
        {
            string data = Pty.OutputPath("data", "firmware");
            string folder = Path.Combine(Pty.TempFolder(), "firmware");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(data))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Setting the time one minute ahead makes SymbolTable.xml newer than every copied
            // file, unless one of them is itself dated in the future.
            File.SetLastWriteTime(Path.Combine(folder, "SymbolTable.xml"), DateTime.Now.AddMinutes(1));
            return Path.Combine(folder, "app.txt");
        }

        [Fact]
        public void ValidFirmwareGivesEntryPointPersistentSymbolsAndDspParameters()
        {
            string firmwarePath = CopyFirmware();
            // mpu.txt has the same contents as app.txt under another name, yet the asserts below
            // expect a different entry point for it: 0x4480 against 0x4400.
            string mpuPath = Path.Combine(Path.GetDirectoryName(firmwarePath), "mpu.txt");
            File.Copy(firmwarePath, mpuPath);
            var service = new FirmwareService();

            Assert.True(service.ValidateFirmware(firmwarePath));

            Assert.Equal("0x4400", service.Msp430Firmware.EntryPoint);
            Assert.Equal("0x4480", new Msp430Firmware(mpuPath).EntryPoint);
            // From the linker XML: calGain's component was made by the linker, with no input file.
            Assert.Equal(new[] { "bootCount@.TI.persistent", "calGain@.common" },
                         new Msp430Firmware(mpuPath).SymbolsFromLinkInfoXml().Select(s => s.SymbolName + "@" + s.LogicalGroupName));
            // Local symbols, functions and groups other than .TI.persistent, .info* and
            // .TI.bound: are left out.
            Assert.Equal(new[] { "calGain", "bootCount", "dspProgram" }, service.MicrocontrollerSymbols.Select(s => s.SymbolName));
            // The expected parameter addresses run 0, 1, 2 in the order the parameters are listed.
            Assert.Equal(new[] { "Tone1.static_incAlg19401increment@0", "Tone1.static_incAlg19401ison@1", "Gain1.GainAlg1target@2" },
                         service.DspParameters.Select(p => p.BlockName + "." + p.Name + "@" + p.Address));
        }

        [Fact]
        public void FirmwareSymbolsAreListedReadAndWrittenOnTheSelectedChannel()
        {
            string firmwarePath = CopyFirmware();
            var firmwareService = new FirmwareService();
            var symbolView = new FakeMicroSymbolDetailsView();
            var symbolPresenter = new MicroSymbolDetailsPresenter(symbolView, firmwareService, new SensorHardwareService());
            var firmwareView = new FakeFirmwareView();
            var firmwarePresenter = new FirmwarePresenter(firmwareView, firmwareService);

            Assert.True(firmwarePresenter.OnFirmwareSelected(firmwarePath));

            Assert.Equal(firmwarePath, firmwareView.GetViewText());
            Assert.Equal(new[] { "calGain", "bootCount", "dspProgram" }, symbolView.SymbolList);

            using (var pty = new Pty())
            {
                // The stub lists one device, with serial number S1, on the pseudo-terminal. Its
                // description contains "ZFM2", so SensorCategory puts it in Zfm2.
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "ValdeVex ZFM2|S1|" + pty.PortPath);
                var packets = new List<string>();
                pty.Answer(packet =>
                {
                    packets.Add(packet);
                    // Reads of m16 give 1234 and reads of m32 123456; every other packet echoes
                    // its payload.
                    string command = packet.Substring(1, 3);
                    // The command is the three characters after the first. For example,
                    // "~m161:17410" gives "m16" and the reply "$1m161234\r\n". A write such as
                    // "~m321:6144,70000" contains a comma, so its payload "6144,70000" is echoed
                    // back.
                    string payload = command == "m16" ? "1234"
                        : command == "m32" && !packet.Contains(",") ? "123456" : packet.Substring(packet.IndexOf(':') + 1);
                    return "$1" + command + payload + "\r\n";
                });
                // Publishing the message directly stands in for the channel presenter, so no
                // sensor scan is needed.
                EventAggregator.Instance.Publish(new ChannelSelectedMessage(new SensorChannel(1, "port", "ValdeVex ZFM2")));

                symbolPresenter.UpdateSymbolDetails("bootCount");

                // 0x4402 is 17410, the number in the first expected packet.
                Assert.Equal(0x4402, symbolView.Address);
                Assert.Equal(1234, symbolView.Value);

                // calGain: 4 bytes at the start of info memory, 0x1800 (6144).
                symbolPresenter.UpdateSymbolDetails("calGain");
                // At 4 bytes, calGain is read with m32 at address 6144, which is 0x1800.
                Assert.Equal(123456, symbolView.Value);
                // A symbol whose address holds the same digits, 0x11800, is not taken for calGain.
                firmwareService.MicrocontrollerSymbols.Add(new Symbol { SymbolName = "gainTable", Address = "0x11800", iSize = 2 });
                symbolPresenter.SetVariableValue(0x1800, 70000);

                // Six packets arrive in this order: one 16-bit read for bootCount, then the
                // calGain traffic at 6144. That traffic ends with the write of 70000 between two
                // imp packets carrying 0 and 1.
                Assert.Equal(new[] { "~m161:17410", "~m321:6144", "~m321:6144", "~imp1:0", "~m321:6144,70000", "~imp1:1" }, packets);
            }
        }

        [Fact]
        public void SampleModelCountsReadsAndReportsTextChanges()
        {
            var model = new SampleModel();
            int changes = 0;
            model.ModelPropertyChanged += (sender, e) => changes++;

            // Each read of ModelCount counts up, as the two asserts show.
            Assert.Equal(1, model.ModelCount);
            Assert.Equal(2, model.ModelCount);
            model.ModelText = "Button clicked 2 times.";

            // One text assignment raises ModelPropertyChanged exactly once.
            Assert.Equal(1, changes);
            Assert.Equal("Button clicked 2 times.", model.ModelText);
        }

        class FakeFirmwareView : IFirmwareView
        {
            /// <summary>
            /// The text is kept so the test can compare it with the firmware path.
            /// </summary>
            string text;

            public void SetViewText(string text) { this.text = text; }
            public string GetViewText() { return text; }
            public FirmwarePresenter Presenter { set { } }
        }

        /// <summary>
        /// Plain properties let the test read back the Address and Value that the presenter set.
        /// </summary>
        class FakeMicroSymbolDetailsView : IMicroSymbolDetailsView
        {
            public IList<string> SymbolList { get; set; }
            public string SelectedSymbolName { get; set; }
            public int Address { get; set; }
            public int Value { get; set; }
            public bool AllowWritesToProtectedMemory { get; set; }
            public bool UpdatesEnabled { get; set; }
            public MicroSymbolDetailsPresenter Presenter { set { } }
        }
    }
}
