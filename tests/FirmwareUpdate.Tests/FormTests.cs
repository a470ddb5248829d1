/*
 * Drives the firmware update window against a drive on a serial line and checks what it shows,
 * logs and writes to the options file. Window reaches the form's private handlers, fields and
 * methods by name. Each test writes its firmware through Options, which also fixes protocol 9.
 * Model, baud rate and flags are set before the window is built, because the tests read them back
 * from the controls at creation. Some tests act for the user with a thread or a forms timer that
 * types into a dialog, presses Stop or closes message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FirmwareUpdateApp;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Every window gets a firmware file, Hex.Small at version 1.6.2 unless other text is
        /// given, and protocol 9.
        /// </summary>
        static FwuOptions Options(Line line, string firmware = null)
        {
            return new FwuOptions { FirmwareFileName = line.File("Drive_FW.i00", firmware ?? Hex.Small("1.6.2")), Protocol = 9 };
        }

        [Fact]
        public void BrowseFiltersFirmwareFilesAndPutsTheChosenOneInTheBox()
        {
            using (var line = new Line())
            using (var window = new Window(line, Options(line)))
            {
                string chosen = line.File("Other_FW.i00", Hex.Small());
                // The user types the path into the dialog and presses Enter.
                var user = new Thread(() =>
                {
                    Thread.Sleep(1500);
                    Process.Start("xdotool", "type --delay 10 " + chosen).WaitForExit();
                    Process.Start("xdotool", "key Return").WaitForExit();
                });
                user.Start();
                window.Click("btnBrowse_Click");
                Assert.Equal("Hex Files|*.i00", window.Get<OpenFileDialog>("openFileDialog1").Filter);
                Assert.Equal(chosen, window.Text("tbFwFileName"));
            }
        }

        [Theory]
        [InlineData("CDHD")]
        [InlineData("LXM28")]
        public void ConnectShowsTheDriveAndTheFileAndSavesTheOptions(string model)
        {
            using (var line = new Line())
            {
                line.Drive.Model = model;
                // Id 0 matters here: the LXM28 serial number SN000000 is this Id padded to six
                // digits by Drive.Identification.
                line.Drive.Id = "0";
                line.Start();
                var options = Options(line);
                options.DriveModel = model == "LXM28" ? fwu_DriveModel.LXM28 : fwu_DriveModel.CDHD;
                options.BaudRate = 19200;
                using (var window = new Window(line, options))
                {
                    window.Click("btnConnect_Click");
                    Assert.Equal(model, window.Text("lblDriveModel"));
                    // 1.5.0 is the drive's default FirmwareVersion.
                    Assert.Equal("1.5.0", window.Text("lblDriveFwVer"));
                    Assert.Equal("Drive_FW.i00", window.Text("lblFileName"));
                    Assert.Equal("1.6.2", window.Text("lblFileVer"));
                    Assert.Equal("Estimated time: 6 Seconds", window.Text("lblEstimatedTime"));
                    Assert.True(window.Get<LinkLabel>("lblDriveDetails").Visible && window.Get<LinkLabel>("lblFileDetails").Visible);
                    Assert.Equal(" Version: 1.6.2" + Environment.NewLine, window.Get<string>("FwFileDetaileStr"));
                    // Connecting saved the options, so the 19200 set above is read back from the
                    // options file.
                    Assert.Equal(19200, Window.Options().BaudRate);
                    string identification = window.Get<string>("lxm28IdentificationStr").Replace(Environment.NewLine, "|");
                    if (model == "LXM28")
                    {
                        // Each line pairs a label with an object sent by Drive.Identification.
                        // Product Code is SI- plus the model, and Product Version is the drive's
                        // FirmwareVersion.
                        Assert.Equal("Vendor Name: \tDrive stand-in|Product Code: \tSI-LXM28|Product Version: \t1.5.0|Firmware Date: \t2026-01-01|" +
                                     "Product Name: \tServo drive|Model Name: \tLXM28|Application Name: \tFWU|Serial Number: \tSN000000|Motor number: \t0|",
                                     identification);
                    }
                    else
                    {
                        Assert.Equal("Click refresh to show Identification", identification);
                    }
                }
            }
        }

        [Theory]
        [InlineData("CDHD", "connected in ascii")]
        [InlineData("LXM28", "Connected to Drive: Vendor Name")]
        public void ConnectOnStartFindsTheDriveAndGivesBackTheUsersSettings(string model, string found)
        {
            using (var line = new Line())
            {
                line.Drive.Model = model;
                line.Start();
                var options = Options(line);
                options.DriveModel = model == "LXM28" ? fwu_DriveModel.LXM28 : fwu_DriveModel.CDHD;
                options.BaudRate = 38400;
                options.Protocol = 8;
                // ConnectOnStart alone makes the window find the drive here, since no Connect
                // click comes before Download.
                options.ConnectOnStart = true;
                using (var window = new Window(line, options))
                {
                    Assert.Equal("Firmware Downloaded Successfully.", window.Download());
                    Assert.Contains(found, window.Log);
                    Assert.Equal("38400", window.Text("cbBaudrate"));
                    Assert.Equal("8: 8-O-1", window.Text("cbProtocol"));
                    Check.Holds(line.Drive, 0x1000, 20);
                }
            }
        }

        [Fact]
        public void ASilentLineIsNotTakenForADriveWhenConnectingOnStart()
        {
            // The line is never started, so nothing answers at its far end.
            using (var line = new Line())
            using (var window = new Window(line, Options(line)))
            using (var user = new System.Windows.Forms.Timer { Interval = 1500 })
            {
                // The user presses Stop while the connection is checked, and OK on any message.
                user.Tick += (sender, e) =>
                {
                    // While a connection check runs, the Start button acts as Stop, and the log
                    // must then show that tryConnect was stopped.
                    if (window.Get<bool>("tryConnectionInProgress"))
                    {
                        window.Click("btnStart_Click");
                    }
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != window.Form).ToList())
                    {
                        box.Close();
                    }
                };
                user.Start();
                // tryConnect is called directly and must report no drive found.
                Assert.False((bool)window.Call("tryConnect"));
                Assert.Contains("Stopping try connect", window.Log);
            }
        }

        [Fact]
        public void ProductionModeHidesTheSettingsAndDownloadsTheOneFileBesideTheExe()
        {
            // The firmware goes beside the program, where production mode looks for its one file.
            // The finally block deletes it so later tests do not find it.
            string firmware = Path.Combine(Window.Dir, "Production_FW.i00");
            try
            {
                using (var line = new Line().Start())
                {
                    File.WriteAllText(firmware, Hex.Small());
                    var options = Options(line);
                    options.ProductionMode = true;
                    using (var window = new Window(line, options))
                    {
                        // This is the config as the window wrote it on start. Exit in production
                        // mode must leave it unchanged.
                        string written = File.ReadAllText(Window.Config);
                        Assert.False(window.Get<GroupBox>("grpFwPath").Visible || window.Get<ComboBox>("cbBaudrate").Visible || window.Get<Button>("btnConnect").Visible);
                        Assert.True(window.Get<ComboBox>("cbComport").Visible);
                        Assert.Equal("Firmware Downloaded Successfully.", window.Download());
                        // The file box holds the file found beside the program, not the firmware
                        // that Options named.
                        Assert.Equal(firmware, window.Text("tbFwFileName"));
                        Check.Holds(line.Drive, 0x1000, 20);
                        window.Click("btnExit_Click");
                        Assert.Equal(written, File.ReadAllText(Window.Config));
                    }
                }
            }
            finally
            {
                File.Delete(firmware);
            }
        }

        [Fact]
        public void SaveOptionsAndExitWriteTheOptionsOnScreen()
        {
            using (var line = new Line())
            using (var window = new Window(line, Options(line)))
            {
                // Each save writes what the controls show: first 19200, then protocol item 1, read
                // back as protocol 7. Exit then adds the ConnectOnStart tick.
                window.Get<ComboBox>("cbBaudrate").SelectedItem = "19200";
                window.Click("tsmSaveOptions_Click");
                Assert.Equal(19200, Window.Options().BaudRate);
                window.Get<ComboBox>("cbProtocol").SelectedIndex = 1;
                window.Click("tsmSaveOptions_Click");
                window.Get<CheckBox>("cbConnectOnStart").Checked = true;
                window.Click("btnExit_Click");
                Assert.True(Window.Options().ConnectOnStart);
                Assert.Equal(7, Window.Options().Protocol);
                Assert.True(window.Form.IsDisposed || !window.Form.Visible);
            }
        }

        [Fact]
        public void SetInComboMatchesPortsExactlyOtherValuesByPrefixAndAddsWhatIsMissing()
        {
            using (var line = new Line())
            using (var window = new Window(line, Options(line)))
            {
                // COM12 is listed before COM1, so com1 must select COM1 by an exact match that
                // ignores case, not COM12, which it is a prefix of.
                var ports = new ComboBox();
                ports.Items.AddRange(new object[] { "COM12", "COM1" });
                window.Call("setInCombo", ports, "com1");
                Assert.Equal("COM1", ports.SelectedItem);
                var protocols = window.Get<ComboBox>("cbProtocol");
                window.Call("setInCombo", protocols, "7");
                Assert.Equal("7: 8-E-1", protocols.SelectedItem);
                var baudRates = window.Get<ComboBox>("cbBaudrate");
                // Other values match by prefix, so 1 selects 19200. 250000 is not listed, so it is
                // added and selected as a sixth item.
                window.Call("setInCombo", baudRates, "1");
                Assert.Equal("19200", baudRates.SelectedItem);
                window.Call("setInCombo", baudRates, "250000");
                Assert.Equal("250000", baudRates.SelectedItem);
                Assert.Equal(6, baudRates.Items.Count);
            }
        }

        [Fact]
        public void TheOptionsAreReadBackFromTheConfigFile()
        {
            using (var line = new Line())
            {
                var options = new FwuOptions
                {
                    PortName = "com7", BaudRate = 19200, Protocol = 7, DriveModel = fwu_DriveModel.LXM28, DriveID = "5",
                    FirmwareFileName = "Chosen.i00", AllowHwMode = true, SetHwMode = true, AllowDisableOpti = true,
                    TryHighSpeed = true, ConnectOnStart = true
                };
                using (var window = new Window(line, options))
                {
                    // The saved com7 is shown in capitals.
                    Assert.Equal("COM7", window.Text("cbComport"));
                    Assert.Equal("19200", window.Text("cbBaudrate"));
                    Assert.Equal("7: 8-E-1", window.Text("cbProtocol"));
                    // With LXM28 chosen, the ID box shows 0 instead of the saved 5 and is hidden.
                    Assert.Equal("0", window.Text("tbDriveID"));
                    Assert.False(window.Get<TextBox>("tbDriveID").Visible);
                    Assert.Equal("Chosen.i00", window.Text("tbFwFileName"));
                    // AllowHwMode shows the Ember group, SetHwMode checks Hardware, and
                    // AllowDisableOpti shows the optimization box.
                    Assert.True(window.Get<GroupBox>("grpEmberMode").Visible && window.Get<RadioButton>("rbHardware").Checked);
                    Assert.True(window.Get<CheckBox>("cbDisableOptim").Visible);
                    Assert.True(window.Get<CheckBox>("cbHighSpeed").Checked && window.Get<CheckBox>("cbConnectOnStart").Checked);
                }
            }
        }

        [Fact]
        public void TheEstimatedTimeFollowsTheFileSizeAndBaudRateAndTheRemainingTimeIsShownAsItChanges()
        {
            using (var line = new Line())
            using (var window = new Window(line, Options(line, new string('0', 230400))))
            {
                var options = window.Get<FwuOptions>("fwuOptions");
                options.BaudRate = 115200;
                window.Call("updateTotalTime");
                Assert.Equal("Estimated time: 16 Seconds", window.Text("lblEstimatedTime"));
                options.BaudRate = 9600;
                window.Call("updateTotalTime");
                Assert.Equal("Estimated time: 162 Seconds", window.Text("lblEstimatedTime"));
                // With high speed ticked, the estimate at 9600 is the same 16 seconds as at
                // 115200.
                window.Get<CheckBox>("cbHighSpeed").Checked = true;
                window.Call("updateTotalTime");
                Assert.Equal("Estimated time: 16 Seconds", window.Text("lblEstimatedTime"));

                // The remaining time, shown as the line messages of a download come in.
                window.Get<CheckBox>("cbHighSpeed").Checked = false;
                window.Call("InitialGUI");
                // The first line message of a download shows the full estimate, 162 seconds at
                // 9600.
                window.Call("ReportDownloadProgress", fwu_MsgType.sendingLine, 10, 50, "");
                Assert.Equal("Estimated time to finish: 162 Seconds.", window.Text("lblRestoreParams"));
                // With lastReporteTime at 164, the next line message leaves the cleared label
                // empty.
                window.Set("lastReporteTime", 164);
                window.Get<Label>("lblRestoreParams").Text = "";
                window.Call("ReportDownloadProgress", fwu_MsgType.sendingLine, 20, 60, "");
                Assert.Equal("", window.Text("lblRestoreParams"));
                // Moving the start 100 seconds back leaves 162 - 100 = 62 seconds to finish.
                window.Set("downLoadStartTime", DateTime.Now.AddSeconds(-100));
                window.Call("ReportDownloadProgress", fwu_MsgType.sendingLine, 30, 70, "");
                Assert.Equal("Estimated time to finish: 62 Seconds.", window.Text("lblRestoreParams"));
            }
        }
    }
}
