using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static FirmwareUpdater.FirmwareUpdater;

namespace Tests
{
    public class ProgramTests
    {
        private static readonly string returnCodePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValdeVex", "LCMFirmwareUpdater", "ReturnCode.txt");

        [Fact]
        public void BadInputEndsWithErrInputArguments()
        {
            string program = Pty.OutputPath("LCMFirmwareUpdater.exe");
            // Too few arguments, a port string that is no COM port, and a COM port that cannot
            // be opened here.
            foreach (string arguments in new[] { "", "CHECK_FOR_SENSOR /dev/ttyS0 some.package", "CHECK_FOR_SENSOR COM4 some.package" })
            {
                if (File.Exists(returnCodePath))
                    File.Delete(returnCodePath);
                var startInfo = new ProcessStartInfo("mono", $"\"{program}\" {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process process = Process.Start(startInfo))
                {
                    process.StandardInput.Close();
                    string output = process.StandardOutput.ReadToEnd();

                    Assert.True(process.WaitForExit(20000), output);
                    Assert.Equal((int)UpdaterReturnCode.ERR_INPUT_ARGUMENTS, process.ExitCode);
                    Assert.Equal("ERR_INPUT_ARGUMENTS", File.ReadAllText(returnCodePath));
                }
            }
        }

        /// <summary>
        /// Links this repository's launcher where FirmwareUpdater looks for the installed
        /// updater: Mono's Start Menu folder is "", so with MONO_IOMAP=all its backslashed path
        /// is /Programs/ValdeVex/LCMFirmwareUpdater/LCMFirmwareUpdater.appref-ms.
        /// </summary>
        [Fact]
        public void LaunchRunsTheInstalledUpdaterAndReturnsItsCode()
        {
            string launcher = Pty.OutputPath("..", "..", "..", "..", "stubs", "LCMFirmwareUpdater.appref-ms");
            string folder = "/Programs/ValdeVex/LCMFirmwareUpdater";
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("ln", $"-sfn \"{launcher}\" {folder}/LCMFirmwareUpdater.appref-ms")
                { UseShellExecute = false }).WaitForExit();

            // The launcher passes the launch code only, so the updater finds too few arguments.
            UpdaterReturnCode code = new FirmwareUpdater.FirmwareUpdater(UpdaterTarget.QTFM2, "COM4")
                .Launch(UpdaterLaunchCode.CHECK_FOR_SENSOR);

            Assert.Equal(UpdaterReturnCode.ERR_INPUT_ARGUMENTS, code);
        }
    }
}
