using System;
using System.Collections.Generic;
using DraraRia;
using Xunit;

namespace Tests
{
    public class SensorCommandTests
    {
        [Fact]
        public void TfmSensorDataRateIsSetThenReadBack()
        {
            using (var pty = new Pty())
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "ValdeVex TFM|FT1|" + pty.PortPath);
                var packets = new List<string>();
                string rate = "9600";
                pty.Answer(packet =>
                {
                    packets.Add(packet);
                    // "~drt7:115200" sets the rate, "~drt7:" asks for it.
                    string payload = packet.Substring(packet.IndexOf(':') + 1);
                    if (payload != "")
                        rate = payload;
                    return "$7drt" + rate + "\r\n";
                });
                var sensor = new TfmSensor(7, 7, "ValdeVex TFM");

                sensor.DataRate(115200);

                Assert.Equal(115200, sensor.DataRate());
                Assert.Equal(new[] { "~drt7:115200", "~drt7:" }, packets);
            }
        }
    }
}
