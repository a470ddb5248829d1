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
        static Process Start(string dir)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(bin, "System.*.dll"))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            File.Copy(Path.Combine(bin, "FirmwareUpdate.dll"), Path.Combine(dir, "FirmwareUpdate.dll"), true);
            File.Copy(Path.Combine(bin, "FirmwareUpdateApp.exe"), Path.Combine(dir, "FirmwareUpdateApp.exe"), true);
            return Process.Start(new ProcessStartInfo("mono", "FirmwareUpdateApp.exe") { WorkingDirectory = dir, UseShellExecute = false });
        }

        static string WaitFor(string path, string text, int seconds = 30)
        {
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
        public void J1_StartWritesTheDefaultOptionsAndStartsTheLogFresh()
        {
            string dir = Line.Scratch();
            File.WriteAllText(Path.Combine(dir, "FirmwareUpdate.Log"), "an earlier session\n");
            Process program = Start(dir);
            string log = WaitFor(Path.Combine(dir, "FirmwareUpdate.Log"), "Loaded");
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
    }
}
