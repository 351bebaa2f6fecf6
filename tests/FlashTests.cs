/*
 * Tests the two firmware loaders end to end, from package creation through staging and loading to
 * cleanup. The MSP430 loader stages files and a script for BSL-scripter, and the TM4C123 loader
 * either drives SFlash.exe with an argument string or speaks the serial boot-loader protocol
 * itself over a pseudo-terminal. PlayBootLoader plays the device side of that protocol on a
 * background task while the loader runs. Each test builds its packages in fresh temporary folders,
 * so staged files from one test never reach another. The tests also check failures: a refused
 * download, a bad status checksum, a missing image and a tool that outlives the 30 s limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using DraraRia;
using Xunit;

namespace Tests
{
    public class FlashTests
    {
        /// <summary>
        /// Data and tool files are found relative to the output folder, not the shadow-copied
        /// assembly, and the tool folder sits four levels above it.
        /// </summary>
        private static readonly string data = Pty.OutputPath("data", "flash");
        private static readonly string stubs = Pty.OutputPath("..", "..", "..", "..", "stubs");

        /// <summary>
        /// Each call returns a new instance, so a test can clear PasswordPath on its copy without
        /// changing the metadata used elsewhere.
        /// </summary>
        private static PackageMetadata Metadata()
        {
            return new PackageMetadata
            {
                FirmwarePath = Path.Combine(data, "app.txt"),
                PasswordPath = Path.Combine(data, "pass32.txt"),
                FirmwareVersionNumber = 329,
                VersionNumberOfBase = 328,
                TargetSensorDescriptionList = new List<string> { "LCM", "TM4C123" }
            };
        }

        [Fact]
        public void PackageIsCreatedThenReadBack()
        {
            string packagePath = Path.Combine(Pty.TempFolder(), "app.package");

            Assert.True(TM4C123FirmwareLoader.CreatePackage(Metadata(), true, packagePath));
            Package package = TM4C123FirmwareLoader.DeserializePackage(packagePath);

            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "app.txt")), package.FirmwareImage);
            // The metadata gives no entry point, so this value comes from package creation; the
            // MSP430 script's SET_PC line and ConfigureLoader's return expect the same 0x4400.
            Assert.Equal("0x4400", package.EntryPoint);
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pass32.txt")), package.Password);
            // The default and wrong passwords are not named in the metadata; they are read from
            // fixed files in the data folder and must match those bytes.
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pass32_fr59xx_default.txt")), package.PasswordDefault);
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pass32_fr59xx_wrong.txt")), package.PasswordWrong);
            Assert.Equal(329u, package.FirmwareVersionNumber);
            Assert.Equal(328u, package.UpdateFromFirmwareVersionNumber);
            Assert.True(package.bAllowUpdateFromAnyVersion);
            Assert.Equal(new[] { "LCM", "TM4C123" }, package.SensorDescriptionList);

            // Without a password file the version rule and the sensor list are written all the same.
            PackageMetadata noPassword = Metadata();
            // An empty PasswordPath means no password file; both loader types must still create a
            // readable package from it.
            noPassword.PasswordPath = "";
            Assert.True(FirmwareLoader.CreatePackage(noPassword, true, packagePath));
            Assert.Equal(329u, FirmwareLoader.DeserializePackage(packagePath).FirmwareVersionNumber);
            Assert.True(TM4C123FirmwareLoader.CreatePackage(noPassword, true, packagePath));
            package = TM4C123FirmwareLoader.DeserializePackage(packagePath);
            // With no password file the package holds null, not an empty array.
            Assert.Null(package.Password);
            Assert.Equal(329u, package.FirmwareVersionNumber);
            Assert.Equal(328u, package.UpdateFromFirmwareVersionNumber);
            Assert.True(package.bAllowUpdateFromAnyVersion);
            Assert.Equal(new[] { "LCM", "TM4C123" }, package.SensorDescriptionList);
        }

        /// <summary>
        /// Plays the TM4C123 serial boot loader: ACK (0xCC) to each packet, a status packet
        /// (COMMAND_RET_SUCCESS) after the ACK to GET_STATUS, with a wrong checksum when told to,
        /// NAK (0x33) to DOWNLOAD when told to.
        /// Returns the data of each packet received, up to RESET or the NAK.
        /// </summary>
        private static List<byte[]> PlayBootLoader(SerialPort device, bool nakDownload, bool badStatus = false)
        {
            var packets = new List<byte[]>();
            while (true)
            {
                // The length byte counts itself and the checksum byte, so a packet of n data bytes
                // arrives with length n + 2. For example, the single-byte packet 0x23 arrives as
                // 3, 0x23, 0x23.
                int length = device.ReadByte();
                int checksum = device.ReadByte();
                byte[] packet = new byte[length - 2];
                for (int read = 0; read < packet.Length; )
                    read += device.Read(packet, read, packet.Length - read);
                // The checksum is the low byte of the sum of the data bytes; a mismatch fails the
                // test inside the device task.
                Assert.Equal(checksum, packet.Sum(b => b) & 0xFF);
                packets.Add(packet);
                if (packet[0] == 0x25)
                    return packets;
                if (packet[0] == 0x21 && nakDownload)
                {
                    device.Write(new byte[] { 0x33 }, 0, 1);
                    return packets;
                }
                device.Write(new byte[] { 0xCC }, 0, 1);
                if (packet[0] == 0x23)
                {
                    // The status packet has length 3, a checksum and one data byte, 0x40. With
                    // badStatus the checksum is 0, which does not match 0x40, so the loader must
                    // answer NAK (0x33) instead of ACK (0xCC).
                    device.Write(new byte[] { 3, (byte)(badStatus ? 0 : 0x40), 0x40 }, 0, 3);
                    Assert.Equal(badStatus ? 0x33 : 0xCC, device.ReadByte());
                }
            }
        }

        [Fact]
        public void TM4C123ImageIsLoadedThroughTheSerialBootLoader()
        {
            string packagePath = Path.Combine(Pty.TempFolder(), "LCM_Master_Firmware.cpp.bin");
            // 130 bytes with values i * 7 wrapped to a byte, so the image splits into 60 + 60 + 10
            // byte data packets below.
            byte[] image = Enumerable.Range(0, 130).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(packagePath, image);
            var loader = new TM4C123FirmwareLoader();
            // The port given to Stage is not used for the load; LoadFromStaged takes the pty path.
            // Staging a raw binary with true copies it unchanged to firmware.bin beside the
            // package.
            Assert.True(loader.Stage("COM5", packagePath, true));
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(packagePath), "firmware.bin")));

            int attempts = 0;
            using (var pty = new Pty())
            {
                // The device runs on its own task because LoadFromStaged blocks until the whole
                // exchange is over.
                Task<List<byte[]>> device = Task.Run(() => PlayBootLoader(pty.Device, false));

                // attempts is passed by reference and counted by the loader; one attempt is
                // expected for a clean load.
                Assert.True(loader.LoadFromStaged(pty.PortPath, ref attempts));
                Assert.True(device.Wait(5000));
                // The expected sequence has a status query (0x23) after the download packet and
                // after each of the three data chunks. The download packet's last byte is 130, the
                // image length.
                var expected = new List<byte[]>
                {
                    new byte[] { 0x20 },
                    new byte[] { 0x21, 0, 0, 0, 0, 0, 0, 0, 130 },
                    new byte[] { 0x23 },
                    new byte[] { 0x24 }.Concat(image.Take(60)).ToArray(),
                    new byte[] { 0x23 },
                    new byte[] { 0x24 }.Concat(image.Skip(60).Take(60)).ToArray(),
                    new byte[] { 0x23 },
                    new byte[] { 0x24 }.Concat(image.Skip(120)).ToArray(),
                    new byte[] { 0x23 },
                    new byte[] { 0x25 }
                };
                Assert.Equal(expected, device.Result);
                Assert.Equal(1, attempts);
            }

            // A boot loader that refuses the download ends the load.
            using (var pty = new Pty())
            {
                Task<List<byte[]>> device = Task.Run(() => PlayBootLoader(pty.Device, true));

                Assert.False(loader.LoadFromStaged(pty.PortPath, ref attempts));
                Assert.True(device.Wait(5000));
            }

            // So does a status packet whose checksum does not match, which is NAKed.
            using (var pty = new Pty())
            {
                // This device task is not awaited; closing the Pty ends its pending read.
                Task.Run(() => PlayBootLoader(pty.Device, false, true));

                Assert.False(loader.LoadFromStaged(pty.PortPath, ref attempts));
            }
        }

        [Fact]
        public void TM4C123ImageIsLoadedThroughSFlash()
        {
            string folder = Pty.TempFolder();
            // The loader looks for SFlash.exe in the folder it was constructed with, so the tool
            // is copied there first.
            File.Copy(Path.Combine(stubs, "SFlash.exe"), Path.Combine(folder, "SFlash.exe"));
            string packagePath = Path.Combine(Pty.TempFolder(), "app.package");
            TM4C123FirmwareLoader.CreatePackage(Metadata(), false, packagePath);
            var loader = new TM4C123FirmwareLoader(folder);
            string firmwareBin = Path.Combine(folder, "firmware.bin");
            string imagePath = Path.Combine(Pty.TempFolder(), "image.bin");
            File.WriteAllBytes(imagePath, new byte[] { 1, 2, 3 });

            // ConfigureLoader copies a given image to firmware.bin before any package is staged.
            // Stage then overwrites it with the package's firmware.
            loader.ConfigureLoader(imagePath);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(firmwareBin));
            Assert.True(loader.Stage("COM12", packagePath, false));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "app.txt")), File.ReadAllBytes(firmwareBin));
            // The port number 12 is taken from "COM12" and passed after -c, with the baud rate and
            // the staged file name.
            Assert.Equal("-d -b 115200 -c  12 firmware.bin", loader.ArgsString);
            Assert.True(loader.Load());
            Assert.True(loader.CleanUp());
            // CleanUp deletes the staged firmware.bin, so the next Load has no image to pass.
            Assert.False(File.Exists(firmwareBin));
            // Without the staged image the loader exits 1.
            Assert.False(loader.Load());
            // A loader still running after 30 s is killed, and the load fails.
            File.WriteAllText(Path.Combine(folder, "SFlash.exe"), "#!/bin/sh\nexec sleep 60\n");
            Assert.False(loader.Load());
        }

        [Fact]
        public void Msp430ImageIsLoadedThroughBslScripter()
        {
            string folder = Pty.TempFolder();
            File.Copy(Path.Combine(stubs, "BSL-scripter.exe"), Path.Combine(folder, "BSL-scripter.exe"));
            string packagePath = Path.Combine(Pty.TempFolder(), "app.package");
            FirmwareLoader.CreatePackage(Metadata(), false, packagePath);
            var loader = new FirmwareLoader(folder);

            // Staging writes the firmware, both passwords under loader-specific names, and
            // bslScript.txt, all into the loader's folder.
            Assert.True(loader.Stage("COM7", packagePath, false));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "app.txt")), File.ReadAllBytes(Path.Combine(folder, "firmware.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pass32_fr59xx_wrong.txt")), File.ReadAllBytes(Path.Combine(folder, "pass32_wrong.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "pass32_fr59xx_default.txt")), File.ReadAllBytes(Path.Combine(folder, "pass32_default.txt")));
            // The script tries the wrong password first, waits 2 s, then sends the default one
            // before raising the baud rate and sending the data.
            Assert.Equal(new[]
            {
                "MODE FRxx UART 9600 COM7 PARITY",
                "RX_PASSWORD pass32_wrong.txt",
                "DELAY 2000",
                "RX_PASSWORD pass32_default.txt",
                "TX_BSL_VERSION",
                "CHANGE_BAUD_RATE 115200",
                "RX_DATA_BLOCK firmware.txt",
                "SET_PC 0x4400"
            }, File.ReadAllLines(Path.Combine(folder, "bslScript.txt")));
            Assert.True(loader.LoadFromStaged("COM7"));

            // The same script run again by a loader made for it, once ConfigureLoader has put
            // back the firmware.txt that LoadFromStaged removed.
            var scriptLoader = new FirmwareLoader(Path.Combine(folder, "bslScript.txt"), folder);
            Assert.Equal("0x4400", scriptLoader.ConfigureLoader(Path.Combine(data, "app.txt")));
            Assert.True(scriptLoader.Load());

            Assert.True(loader.CleanUp());
            Assert.False(File.Exists(Path.Combine(folder, "firmware.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "bslScript.txt")));

            // A tool still running after 30 s is killed, and the load fails.
            File.WriteAllText(Path.Combine(folder, "BSL-scripter.exe"), "#!/bin/sh\necho $$ > tool.pid\nexec sleep 60\n");
            Assert.False(scriptLoader.Load());
            // The script wrote its own process id before sleeping; the missing /proc entry shows
            // that the process was really killed, not just abandoned.
            Assert.False(Directory.Exists("/proc/" + File.ReadAllText(Path.Combine(folder, "tool.pid")).Trim()));
        }
    }
}
