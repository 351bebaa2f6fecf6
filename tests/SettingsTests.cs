/*
 * Tests ini-backed settings. AppSettings writes default sections on creation and keeps FilePath on
 * disk, so a new instance reads it back. A ZFM-filtered scan keeps only the plain ZFM device and
 * reads it back from the config file.
 */
using System;
using System.IO;
using DraraRia;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AppSettingsWriteDefaultsAndReadBackTheFilePath()
        {
            string iniPath = Path.Combine(Pty.TempFolder(), "ValdeVex.ini");

            var settings = new AppSettings(iniPath);
            // The file holds exactly these four lines after construction, before any property is
            // set.
            Assert.Equal(new[] { "[Application]", "AppName=Tests", "[FileSave]", "FilePath=C:\\" },
                File.ReadAllLines(iniPath));
            settings.FilePath = "/data/sensors";

            // A new instance over the same file proves the value was written out rather than only
            // held in memory.
            Assert.Equal("/data/sensors", new AppSettings(iniPath).FilePath);
        }

        [Fact]
        public void ZfmScanKeepsOnlyZfmSensorsAndReadsThemBack()
        {
            using (var zfm = new Pty())
            using (var zfm2 = new Pty())
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES",
                    "ValdeVex ZFM2|Z2|" + zfm2.PortPath + ";ValdeVex ZFM|Z1|" + zfm.PortPath);
                var config = new ValdeVexConfig("ZFM", Pty.TempFolder(), "ZfmSetup.ini");

                // Although the ZFM2 description also contains "ZFM", that entry is excluded, as
                // Assert.Single checks.
                config.ScanForSensors("ZFM", true);
                var sensors = config.ReadConfigZfm();

                var sensor = Assert.Single(sensors);
                Assert.Equal(zfm.PortPath, sensor.Connection.PortString);
                Assert.Equal("ValdeVex ZFM", sensor.Connection.Description);
            }
        }
    }
}
