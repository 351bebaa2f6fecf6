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

        /// <summary>
        /// Runs the program with these arguments in the working folder, with no input for its
        /// closing prompt, and returns its output once it has exited.
        /// </summary>
        private static string Run(string arguments, string workingFolder, UpdaterReturnCode expected)
        {
            if (File.Exists(returnCodePath))
                File.Delete(returnCodePath);
            var startInfo = new ProcessStartInfo("mono", $"\"{Pty.OutputPath("LCMFirmwareUpdater.exe")}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingFolder
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();

                Assert.True(process.WaitForExit(20000), output);
                Assert.Equal((int)expected, process.ExitCode);
                Assert.Equal(expected.ToString(), File.ReadAllText(returnCodePath));
                return output;
            }
        }

        [Fact]
        public void BadInputEndsWithErrInputArguments()
        {
            // Too few arguments, a port string that is no COM port, and a COM port that cannot
            // be opened here.
            foreach (string arguments in new[] { "", "CHECK_FOR_SENSOR /dev/ttyS0 some.package", "CHECK_FOR_SENSOR COM4 some.package" })
                Run(arguments, Pty.TempFolder(), UpdaterReturnCode.ERR_INPUT_ARGUMENTS);
        }

        /// <summary>
        /// Mono opens COM4 as the file of that name in the working folder, here a link to a
        /// pseudo-terminal.
        /// </summary>
        [Fact]
        public void UpdateAlwaysEndsAfterThePrerequisites()
        {
            using (var pty = new Pty())
            {
                string folder = Pty.TempFolder();
                Process.Start(new ProcessStartInfo("ln", $"-s \"{pty.PortPath}\" \"{folder}/COM4\"") { UseShellExecute = false }).WaitForExit();

                string output = Run("UPDATE_ALWAYS COM4 path/app.bin", folder, UpdaterReturnCode.ERR);

                Assert.Contains("State change to CHECKING_PREREQUISITES", output);
                Assert.True(output.IndexOf("CHECKING_PREREQUISITES") < output.IndexOf("State change to CLEANUP"), output);
                Assert.DoesNotContain("SCANNING", output);

                // Launch mode and port with no package: the default package name is taken.
                Assert.Contains("State change to CHECKING_PREREQUISITES", Run("UPDATE_ALWAYS COM4", folder, UpdaterReturnCode.ERR));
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
