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
                    if (packet.StartsWith("~png"))
                        return packets.Count == 1 ? null : "$7\r\n";
                    if (packet.StartsWith("~lck"))
                        return "$7lck\r\n";
                    // "~drt7:115200" sets the rate, "~drt7:" asks for it.
                    string payload = packet.Substring(packet.IndexOf(':') + 1);
                    if (payload != "")
                        rate = payload;
                    return "$7drt" + rate + "\r\n";
                });
                var sensor = new TfmSensor(7, 7, "ValdeVex TFM");

                // A command that gets no reply leaves the channel usable for the next ones.
                Assert.False(sensor.Ping());
                // Nor does a reply too short to hold a command.
                Assert.False(sensor.Ping());
                sensor.DataRate(115200);

                Assert.Equal(115200, sensor.DataRate());
                // A lock state that is no number reads as unlocked.
                Assert.False(sensor.IsLocked());
                Assert.Equal(new[] { "~png7:", "~png7:", "~drt7:115200", "~drt7:", "~lck7:" }, packets);
            }
        }

        [Fact]
        public void ParseDropsRepliesWithTrailingBytesOrNoHeaderAndFlagsMissingChannel()
        {
            var response = new CommandResponse(new HardwareDevice("x", "d"));

            response.ResponseString = "$7drt9600\r\n$7";
            Assert.Equal("", response.Parse());
            Assert.False(response.ParseSuccessful);

            response.ResponseString = "7drt9600\r\n";
            Assert.Equal("", response.Parse());
            Assert.False(response.ParseSuccessful);

            // Without channel digits the command and payload are still taken, but the reply is
            // not complete.
            response.ResponseString = "$drtfast\r\n";
            Assert.Equal("fast", response.Parse());
            Assert.True(response.ParseSuccessful);
            Assert.False(response.IsComplete);
            Assert.Equal("drt", response.CommandString);

            // Set as the received reply, it is delivered on channel 0.
            uint channel = 9;
            response.ResponseReceived += (sender, args) => channel = args.Channel;
            response.SetResponse("$drtfast\r\n");
            Assert.Equal(0u, channel);

            // A partial reply carries nothing of the reply parsed before it.
            response.ResponseString = "$7drt96";
            Assert.Equal("", response.Parse());
            Assert.Equal("", response.CommandString);
        }

        [Fact]
        public void Qtfm2BootstrapLoaderStartsOverSerialPortAndOverFtdi()
        {
            using (var pty = new Pty())
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "ValdeVex QTFM2|Q1|" + pty.PortPath);
                var sensor = new Qtfm2Sensor(1, pty.PortPath, "Q1", "ValdeVex QTFM2");

                Assert.True(sensor.StartBootstrapLoader("b", "ValdeVex", pty.PortPath));
                Assert.Equal("bValdeVex", pty.Device.ReadLine());

                Assert.True(sensor.StartBootstrapLoader("pwd"));
                Assert.Equal('b', (char)pty.Device.ReadChar());
            }
        }
    }
}
