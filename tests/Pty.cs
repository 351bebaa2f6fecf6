using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share FTDI_DEVICES, the event aggregator and the files under LocalApplicationData.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat. The code under test gets PortPath; the test plays the
    /// device on Device, its own end.
    /// </summary>
    sealed class Pty : IDisposable
    {
        public readonly string PortPath;
        public readonly SerialPort Device;
        private readonly Process socat;
        private readonly string devicePath;

        /// <param name="portPath">Where the port appears, such as /dev/ttyUSB9 for code that lists
        /// the machine's serial ports; a temporary path by default.</param>
        public Pty(string portPath = null)
        {
            string folder = TempFolder();
            PortPath = portPath ?? Path.Combine(folder, "port");
            devicePath = Path.Combine(folder, "device");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={devicePath}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(PortPath) && File.Exists(devicePath)); i++)
                Thread.Sleep(50);
            Device = new SerialPort(devicePath, 115200) { ReadTimeout = 10000, NewLine = "\r\n" };
            Device.Encoding = System.Text.Encoding.GetEncoding(28591);
            Device.Open();
        }

        /// <summary>
        /// Answers each packet line in the background with what answer returns for it (nothing
        /// for null), until the device end is closed.
        /// </summary>
        public Task Answer(Func<string, string> answer)
        {
            return Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        string reply = answer(Device.ReadLine());
                        if (reply != null)
                            Device.Write(reply);
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A path under the tests' output folder (xunit runs a shadow copy of the assemblies
        /// elsewhere, without the data folder).
        /// </summary>
        public static string OutputPath(params string[] parts)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(parts)));
        }

        public void Dispose()
        {
            Device.Close();
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
        }
    }
}
