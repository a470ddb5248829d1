using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using FirmwareUpdate;
using FirmwareUpdateApp;
using Xunit;

namespace FirmwareUpdate.Tests
{
    // The built program started as a process from a scratch folder, as a user installs it.
    public class ProgramTests
    {
        static Process Start(string dir, bool output = false)
        {
            // The program runs from the scratch folder, so the library, the exe and every
            // `System.*.dll` beside the test binaries are copied there first; overwrite is on, so
            // reusing a folder for a second launch succeeds.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(bin, "System.*.dll"))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            File.Copy(Path.Combine(bin, "FirmwareUpdate.dll"), Path.Combine(dir, "FirmwareUpdate.dll"), true);
            File.Copy(Path.Combine(bin, "FirmwareUpdateApp.exe"), Path.Combine(dir, "FirmwareUpdateApp.exe"), true);
            var start = new ProcessStartInfo("mono", "FirmwareUpdateApp.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = output };
            // The stubs folder goes at the front of `PATH`, so commands the program starts resolve
            // to the stubs before any real tool of the same name.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];
            return Process.Start(start);
        }

        static string WaitFor(string path, string text, int seconds = 30)
        {
            // Polls every 100 ms, so the default of 30 seconds allows 300 checks. On a timeout it
            // returns whatever the file holds, or "" if it is missing, instead of throwing, so the
            // caller's assertion shows what was actually written.
            for (int i = 0; i < seconds * 10; i++)
            {
                if (File.Exists(path) && File.ReadAllText(path).Contains(text))
                {
                    return File.ReadAllText(path);
                }
                Thread.Sleep(100);
            }
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void StartWritesTheDefaultOptionsAndStartsTheLogFresh()
        {
            string dir = Line.Scratch();
            // A log left by an earlier run is planted, so the test can show that startup replaces
            // the log instead of appending to it.
            File.WriteAllText(Path.Combine(dir, "FirmwareUpdate.Log"), "an earlier session\n");
            Process program = Start(dir);
            string log = WaitFor(Path.Combine(dir, "FirmwareUpdate.Log"), "Loaded");
            // The window stays open after loading, so the process is killed once "Loaded" appears.
            program.Kill();
            program.WaitForExit();

            Assert.Contains("Firmware Update Tool Version: ", log);
            Assert.DoesNotContain("an earlier session", log);
            FwuOptions options;
            using (var reader = File.OpenRead(Path.Combine(dir, "FWU_Config.xml")))
            {
                options = (FwuOptions)new XmlSerializer(typeof(FwuOptions)).Deserialize(reader);
            }
            Assert.Equal("COM2", options.PortName);
            Assert.Equal(115200, options.BaudRate);
            Assert.Equal(fwu_DriveModel.CDHD, options.DriveModel);
            Assert.Equal("Drive_FW.i00", options.FirmwareFileName);
        }

        static int Unattended(Line line, FwuOptions options)
        {
            // `AutoStart` and `SilenceMode` make the program download and exit with no user input;
            // the process then has 90 seconds to end or the assertion fails.
            options.AutoStart = true;
            options.SilenceMode = true;
            using (var writer = File.Create(Path.Combine(line.Dir, "FWU_Config.xml")))
            {
                new XmlSerializer(typeof(FwuOptions)).Serialize(writer, options);
            }
            Process program = Start(line.Dir);
            Assert.True(program.WaitForExit(90000));
            return program.ExitCode;
        }

        [Fact]
        public void AnUnattendedDownloadExitsWithTheLastMessageType()
        {
            using (var line = new Line().Start())
            {
                var options = new FwuOptions { FirmwareFileName = line.File("Drive_FW.i00", Hex.Small()) };
                Assert.Equal(10, Unattended(line, options));
                Check.Holds(line.Drive, 0x1000, 20);
                Assert.Contains("Firmware update at: Drive Serial Number: Unknown Old version:Unknown FW File:" + options.FirmwareFileName,
                                File.ReadAllText(Path.Combine(line.Dir, "FirmwareUpdateReport.log")));

                line.Drive.RefuseCount = 100;
                Assert.Equal(1, Unattended(line, options));
            }
            using (var line = new Line().Start())
            {
                // In production mode with no firmware file beside the exe: an error message.
                Assert.Equal(-13 & 0xff, Unattended(line, new FwuOptions { ProductionMode = true }));
                Assert.Contains("No file with extension .i00 found in: ", File.ReadAllText(Path.Combine(line.Dir, "FirmwareUpdate.Log")));
            }
        }

        [Fact]
        public void ShowLogOpensTheLogInNotepad()
        {
            string dir = Line.Scratch();
            Process program = Start(dir, true);
            // `xdotool search --sync` blocks until a window with that title exists. The fixed
            // sleeps give the menu time to open between Alt+F and S.
            Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"Firmware Update Tool\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            Thread.Sleep(1000);
            Process.Start("xdotool", "key alt+f").WaitForExit();
            Thread.Sleep(500);
            Process.Start("xdotool", "key s").WaitForExit();
            // The program's output is redirected only here; the first line it prints is expected
            // to be the stub's echo of the notepad command and its log path.
            string said = program.StandardOutput.ReadLine();
            program.Kill();
            Assert.Equal("notepad: " + dir + "FirmwareUpdate.Log", said);
        }
    }
}
