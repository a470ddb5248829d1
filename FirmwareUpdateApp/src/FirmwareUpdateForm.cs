/*
 * Runs a serial firmware download for a drive from a Windows Forms dialog. The dialog reads its
 * settings from an XML file next to the executable, collects a port, baud rate, protocol and .i00
 * file, and passes them to a FirmwareUpgrade instance that performs the transfer. A download
 * starts from the constructor (AutoStart) or the Start button and goes through callDownloadLib.
 * That method recreates the library object, validates and pushes options in verifySetOptions, can
 * probe the drive with tryConnect, then starts the download. Progress comes back through callBack,
 * which moves to the UI thread and feeds ReportDownloadProgress until a done or error message
 * resets the UI. All handlers share one fwuOptions object, and its contents are saved back to the
 * XML file outside production mode.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using FirmwareUpdate;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;
using System.Drawing;


namespace FirmwareUpdateApp
{
    public partial class FirmwareUpdateForm : Form
    {
        #region public // Variable
        public EventHandler cbComport_DropDown { get; set; }

        #endregion

        #region private //Variables

        /// <summary>
        /// Relative name until InitOptions prefixes the executable directory; saveOptions and
        /// btnExit_Click then write to that full path.
        /// </summary>
        private string optionsFileName = "FWU_Config.xml";
        /// <summary>
        /// Made absolute and deleted in InitOptions, so each run's log starts empty; logToFile
        /// appends to it.
        /// </summary>
        private string logFileName = "FirmwareUpdate.Log";
        /// <summary>
        /// Never made absolute, so StreamWriter resolves it against the current working directory
        /// rather than the executable directory.
        /// </summary>
        private string reportFileName = "FirmwareUpdateReport.log";

        /// <summary>
        /// False only while a download is active, between callDownloadLib starting it and
        /// afterDownLoad or resetUI ending it; FWDownloadForm_FormClosing asks for confirmation
        /// only when this is false.
        /// </summary>
        private bool safeExit = true;
        /// <summary>
        /// Read by restoreParams, which returns at once when this is empty.
        /// </summary>
        internal string dump = "";

        /// <summary>
        /// Starts with the class defaults and is replaced as a whole by readXML when the options
        /// file loads; UI handlers, probes and the restore logic all write into this one instance.
        /// </summary>
        private FwuOptions fwuOptions = new FwuOptions();
        /// <summary>
        /// Filled from the LXM28 identification reply by showIdentFile, written to the report in
        /// afterDownLoad, then set back to "Unknown".
        /// </summary>
        private string driveSerialNumber = "Unknown";
        private string driveOldVer = "Unknown";
        /// <summary>
        /// Holds the file revision after updateFileInfo, but afterDownLoad overwrites it with the
        /// full path before writing the report.
        /// </summary>
        private string newFileName = "Unknown";

        /// <summary>
        /// -1 means nothing pending. tryConnect saves the user's baud rate and protocol here before
        /// probing at fixed settings. restoreBaderateProtocol puts them back after a download ends
        /// or fails.
        /// </summary>
        private int baudeRateToRestore = -1;
        private int protocolToRestore = -1;
        /// <summary>
        /// Shown as a modal box when the library reports fwu_MsgType.emberError.
        /// </summary>
        private string EmberErrorMsg = "Error sending Ember program\n" +
                                        "Press again the Hardware Ember Switch and try lower baudrate";

        /// <summary>
        /// Caps the startFile text in lblMode; longer text keeps its tail behind a "..." prefix, so
        /// the total is exactly this length.
        /// </summary>
        private int maxFormLineLength = 90;
        /// <summary>
        /// Only inProcess, success and error make lblInProgress visible; ready falls into the
        /// default branch and hides it.
        /// </summary>
        private enum statusLabel { inProcess = 0, success = 1, error = 2, ready = 3};
        /// <summary>
        /// Placeholder until an LXM28 identification is parsed; then it holds the full
        /// identification text, which the drive details link shows and the log records.
        /// </summary>
        private String lxm28IdentificationStr = "Click refresh to show Identification";
        /// <summary>
        /// Placeholder until getVersionsFromFile stores every "Version" line of the firmware file,
        /// which the file details link then shows.
        /// </summary>
        private String FwFileDetaileStr = "Click refresh to show file version information ";
        private string NL = Environment.NewLine;

        /// <summary>
        /// Null when no download is active. loadDLL creates a fresh instance per download, and
        /// afterDownLoad, resetUI and the closing handler close it and set it back to null.
        /// </summary>
        private FirmwareUpgrade fwuLib;
        /// <summary>
        /// Set in InitialGUI; estimateRemainingTime and resetUI measure elapsed time from it.
        /// </summary>
        private DateTime downLoadStartTime;
        /// <summary>
        /// Seconds computed by updateTotalTime; stays 0 when the firmware file is missing.
        /// </summary>
        private int estimatedTotalTime;
        /// <summary>
        /// Last countdown value shown; InitialGUI seeds it with 1200 so the first estimate always
        /// differs enough to be displayed.
        /// </summary>
        private int lastReporteTime;
        #endregion

        #region GUI and Init
        /// <summary>
        /// The order matters: controls must exist before InitOptions and showOptions fill them, and
        /// logToFile must run after InitOptions has made the log path absolute. With AutoStart the
        /// whole download starts inside the constructor, before the form is shown.
        /// </summary>
        public FirmwareUpdateForm(string[] args = null)
        {
            InitializeComponent();
            InitOptions();
            showOptions();
            logToFile("Firmware Update Tool Version: " + Application.ProductVersion + " Loaded");
            if (fwuOptions.AutoStart)
            {
                callDownloadLib();
            }
        }

        /// <summary>
        /// On the first run, when no options file exists, it writes the default options so the file
        /// can be edited later. A read failure is reported by readXML itself and leaves the default
        /// options in place.
        /// </summary>
        private void InitOptions()
        {
            try
            {
                optionsFileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + optionsFileName;
                if (File.Exists(optionsFileName))
                {
                    readXML(optionsFileName);
                }
                else
                {
                    writeXML(fwuOptions, optionsFileName);
                }
                logFileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + logFileName;
                if (File.Exists(logFileName))
                {
                    File.Delete(logFileName);
                }
            }
            catch
            {
                MessageBox.Show("Fail to init options");
            }
        }

        /// <summary>
        /// setPortOptins first copies the visible port, baud rate, protocol and drive ID into
        /// fwuOptions so the saved file matches the screen. Its result is ignored, so the file is
        /// written even when one of those values was rejected.
        /// </summary>
        private void saveOptions()
        {
            setPortOptins();
            writeXML(fwuOptions, optionsFileName);
        }

        /// <summary>
        /// The combos are filled before setComCombo so saved values can match list items. The LXM28
        /// model forces drive ID "0" and hides its field, and other models show the saved ID. The
        /// view mode is applied last so production mode can hide what was just filled.
        /// </summary>
        private void showOptions()
        {
            try
            {
                lblMode.Text = "";
                lblProgress.Text = "";
                lblRestoreParams.Text = "";
                lblProgVer.Text = Application.ProductVersion;
                initSerialCombo(cbComport, cbBaudrate, cbProtocol);
                setComCombo();

                tbFwFileName.Text = fwuOptions.FirmwareFileName;
                if (tbFwFileName.Text.Length > 0)
                {
                    // Putting the caret near the end keeps the file name, rather than the start of
                    // a long path, in view.
                    tbFwFileName.SelectionStart = tbFwFileName.Text.Length - 1;
                }
                if (fwuOptions.AllowDisableOpti)
                {
                    cbDisableOptim.Visible = true;
                }
                cbHighSpeed.Checked = fwuOptions.TryHighSpeed;
                if (fwuOptions.AllowHwMode)
                {
                    grpEmberMode.Visible = true;
                }
                if (fwuOptions.SetHwMode)
                {
                    rbHardware.Checked = true;
                }
                if (fwuOptions.AllowRestoreParameters)
                {
                    cbRestoreParams.Visible = true;
                }
                tsmProductionMode.Checked = fwuOptions.ProductionMode;
                cbConnectOnStart.Checked = fwuOptions.ConnectOnStart;
                if (fwuOptions.DriveModel == fwu_DriveModel.LXM28)
                {
                    lblDriveID.Visible = false;
                    tbDriveID.Visible = false;
                    fwuOptions.DriveID = "0";
                    tbDriveID.Text = fwuOptions.DriveID;
                }
                else
                {
                    lblDriveID.Visible = true;
                    tbDriveID.Visible = true;
                    tbDriveID.Text = fwuOptions.DriveID;
                }
                setViewMode();
            }
            catch
            {
                showMsgBox("Fail to display options");
            }
        }

        /// <summary>
        /// Any saved value not found in its list is appended and selected by setInCombo, so a port
        /// that is no longer present still shows up.
        /// </summary>
        private void setComCombo()
        {
            setInCombo(cbComport, fwuOptions.PortName);
            setInCombo(cbBaudrate, fwuOptions.BaudRate.ToString());
            setInCombo(cbProtocol, fwuOptions.Protocol.ToString());
        }

        /// <summary>
        /// Production mode hides the rate, protocol, high-speed, info, path and connect controls;
        /// the port combo, drive ID, Start and Exit stay usable.
        /// </summary>
        private void setViewMode()
        {
            Boolean user = !fwuOptions.ProductionMode;

            lblBaudrate.Visible = user;
            cbBaudrate.Visible  = user;
            lblProtocol.Visible = user;
            cbProtocol.Visible  = user;
            cbHighSpeed.Visible = user;
            grpDriveInfo.Visible = user;
            grpFileInfo.Visible = user;
            grpFwPath.Visible = user;

            btnConnect.Visible = user;
            cbConnectOnStart.Visible = user;
        }

        /// <summary>
        /// The value is upper-cased first. COM names must match an item exactly, while other values
        /// match the first item that starts with them, so a saved protocol 9 selects "9: 8-N-1" and
        /// a baud rate 38400 selects "38400". When nothing matches, the upper-cased value is
        /// appended and selected. A null value throws on ToUpper and ends in the "Internal error 1"
        /// box.
        /// </summary>
        private void setInCombo(ComboBox combo, string str)
        {
            try
            {
                Boolean found = false;
                str = str.ToUpper();
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (str.StartsWith("COM"))
                    {
                        found = (str == combo.Items[i].ToString());
                    }
                    else
                    {
                        found = combo.Items[i].ToString().StartsWith(str);
                    }
                    if (found)
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
                combo.Items.Add(str);
                combo.SelectedIndex = combo.Items.Count - 1;
            }
            catch
            {
                showMsgBox("Internal error 1");
            }
        }

        /// <summary>
        /// Rebuilds the item lists each time it is called, and any null combo is skipped. Every
        /// protocol entry begins with the single digit that setPortOptins later parses back out.
        /// </summary>
        public void initSerialCombo(ComboBox cbPortName, ComboBox cbBaudRate, ComboBox cbProtocol)
        {
            // update the items of serial port combobox
            string[] fwu_BaudeRates = { "9600", "19200", "38400", "57600", "115200" };
            string[] fwu_Protocols = { "6: 8-N-2", "7: 8-E-1", "8: 8-O-1", "9: 8-N-1" };
            try
            {
                string[] strPorts = SerialPort.GetPortNames();
                if (cbPortName != null)
                {
                    cbPortName.Items.Clear();
                    cbPortName.Items.AddRange(strPorts);
                }
                if (cbBaudRate != null)
                {
                    cbBaudRate.Items.Clear();
                    cbBaudRate.Items.AddRange(fwu_BaudeRates);
                }
                if (cbProtocol != null)
                {
                    cbProtocol.Items.Clear();
                    cbProtocol.Items.AddRange(fwu_Protocols);
                }
            }
            catch (Exception ex)
            {
                showMsgBox("Fail to init serial info:\n" + ex.Message);
            }
        }

        /// <summary>
        /// The reader is closed on both the success and failure paths. On failure fwuOptions keeps
        /// whatever it held before, which is the defaults when called from InitOptions.
        /// </summary>
        private void readXML(string path)
        {
            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(path);
                XmlSerializer xml = new XmlSerializer(typeof(FwuOptions));
                fwuOptions = (FwuOptions)xml.Deserialize(reader);
                reader.Close();
            }
            catch
            {
                if (reader != null)
                {
                    reader.Close();
                }
                showMsgBox("Fail to read options file: " + path);
            }
        }

        /// <summary>
        /// Serializes the runtime type of options, indented with each attribute on its own line.
        /// Any failure becomes a message box, or ends the process in silence mode through
        /// showMsgBox.
        /// </summary>
        public void writeXML(object options, string path)
        {
            try
            {
                XmlSerializer xml = new XmlSerializer(options.GetType());
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = true;
                XmlWriter writer = XmlWriter.Create(path, settings);
                xml.Serialize(writer, options);
                writer.Close();
            }
            catch
            {
                showMsgBox("Fail to write options file " + path);
            }
        }
        #endregion

        #region FirmwareUpdate

        /// <summary>
        /// While tryModbusConnect runs, this button reads "Stop". Because that loop pumps messages
        /// with DoEvents, a click re-enters here; clearing the flag makes the loop stop at its next
        /// check instead of starting a second download.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            setStatusLabel(statusLabel.ready);
            logToFile("=====Start Click=====");
            if (tryConnectionInProgress)
            {
                logToFile("Stopping try connect");
                tryConnectionInProgress = false;
                return;
            }
            callDownloadLib();
        }

        /// <summary>
        /// Probes the port at 115200 with protocol 9, and then at 19200 with protocol 7 only if the
        /// first probe got no answer. A probe result of -1, meaning the port would not open,
        /// returns false at once. A result of 1 returns true and leaves the saved user settings
        /// pending, so they are restored after the download. A result of 0 from both restores them
        /// now and falls back to the Modbus loop at the user's settings.
        /// </summary>
        private Boolean tryConnect()
        {
            int tryRes = 0;

            try
            {
                SimpleSerialPort simpleCom = new SimpleSerialPort();
                logToFile("trying to connect to resident at STX default");
                baudeRateToRestore = fwuOptions.BaudRate;
                protocolToRestore = fwuOptions.Protocol;
                tryRes = trySpecificSerialConnect(simpleCom, 115200, 9);
                if (tryRes == 0)
                {
                    tryRes = trySpecificSerialConnect(simpleCom, 19200, 7);
                }
                if (tryRes < 0)
                {
                    return false;
                }

                if (tryRes > 0)
                {
                    return true;
                }

                // The failed probes never touched the combos, so this makes fwuOptions match them
                // again before tryModbusConnect re-reads them through setPortOptins.
                fwuOptions.BaudRate = baudeRateToRestore;
                fwuOptions.Protocol = protocolToRestore;
                baudeRateToRestore = -1;
                protocolToRestore = -1;
                logToFile("trying to connect to Modbus at User bauderate");

                if (tryModbusConnect())
                {
                    return true;
                }
                MessageBox.Show("Try disconnect and reconnect cable from both Drive and PC",
                                "Connection Failed");
                return false;
            }
            catch (Exception ex)
            {
                showMsgBox("Error Downloading file " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 if the port will not open, 1 if the drive answers, and 0 otherwise. On
        /// success it adopts the probed rate and protocol, shows them in the combos and pushes them
        /// to fwuLib. That last step needs fwuLib to exist, which callDownloadLib ensures by
        /// calling loadDLL first.
        /// </summary>
        private int trySpecificSerialConnect(SimpleSerialPort simpleCom, int baudrate, int protocol)
        {
            if (!simpleCom.open(fwuOptions.PortName, baudrate, protocol))
            {
                showMsgBox("Fail To open port: " + fwuOptions.PortName);
                if (simpleCom != null)
                {
                    simpleCom.close();
                }
                return -1;
            }
            if (tryVerOrFlash(simpleCom))
            {
                if (simpleCom != null)
                {
                    simpleCom.close();
                }

                fwuOptions.BaudRate = baudrate;
                fwuOptions.Protocol = protocol;
                setComCombo();
                fwuLib.fwuSetComPort(fwuOptions.PortName, fwuOptions.BaudRate, fwuOptions.Protocol, fwuOptions.DriveID);
                return 1;
            }
            // On a 0 result the port is already closed: write refuses the lone carriage return in
            // tryVerOrFlash and closes the port, and each later probe opens and closes it.
            return 0;
        }

        /// <summary>
        /// The reply to the first bare carriage return is discarded. A reply to "ver" that contains
        /// "-&gt;" counts as a connection in text mode. Otherwise a reply to "#9" that contains the
        /// character '9' counts as a connection in flash mode.
        /// </summary>
        private Boolean tryVerOrFlash(SimpleSerialPort simpleCom)
        {
            simpleCom.getDriveResponse("\r");
            string response = simpleCom.getDriveResponse("ver\r");
            if (response.Contains("->"))
            {
                logToFile(" connected in ascii. ver =" + response.Replace("\n", " ").Replace("\r", " "));
                return true;
            }

            response = simpleCom.getDriveResponse("#9");
            if (response.Contains("9"))
            {
                logToFile(" connected in Flash Mode. Response =" + response);
                return true;
            }
            return false;
        }

        /// <summary>
        /// loadDLL runs first because verifySetOptions configures the new fwuLib. The optional
        /// probe runs before InitialGUI, so a failed probe returns before the buttons are disabled
        /// or the clock starts. safeExit is cleared just before fwuStartDownload, so closing from
        /// then on asks for confirmation.
        /// </summary>
        public void callDownloadLib()
        {
            try
            {
                loadDLL();
                logToFile("Load DLL OK");
                if (!verifySetOptions())
                {
                    logToFile(" Error: Options");
                    return;
                }
                logToFile("Options OK");

                // The probe runs only when "Connect On Start" is checked; if it fails, the
                // download is abandoned and the UI is left unchanged.
                if (cbConnectOnStart.Checked && (!tryConnect()))
                {
                    return;
                }
                InitialGUI();
                logToFile("GUI OK");

                if (!fwuOptions.ProductionMode)
                {
                    // Options are persisted only in user mode; a production station keeps its
                    // options file as it was.
                    saveOptions();
                }

                safeExit = false;
                setStatusLabel(statusLabel.inProcess);
                fwu_status downloadCode = fwuLib.fwuStartDownload();
                if (downloadCode != fwu_status.success)
                {
                    showMsgBox("Error in FWU DLL. Code =  " + downloadCode.ToString());
                }
            }
            catch (Exception ex)
            {
                showMsgBox("Error Downloading file " + ex.Message);
            }
        }

        /// <summary>
        /// Application.DoEvents makes the new text paint before the caller continues with
        /// long-running work on the UI thread.
        /// </summary>
        private void setStatusLabel(statusLabel state)
        {
            switch (state)
            {
                case statusLabel.inProcess:
                    lblInProgress.Text = "Download In Progress. Do Not Disconnect !!!";
                    lblInProgress.ForeColor = Color.RoyalBlue;
                    lblInProgress.Visible = true;
                    break;
                case statusLabel.success:
                    lblInProgress.Text = "Firmware Downloaded Successfully.";
                    lblInProgress.ForeColor = Color.Green;
                    lblInProgress.Visible = true;
                    break;
                case statusLabel.error:
                    lblInProgress.Text = "Error Downloading. See log file for details.";
                    lblInProgress.ForeColor = Color.Red;
                    lblInProgress.Visible = true;
                    break;
                default:
                    lblInProgress.Text = "Ready";
                    lblInProgress.ForeColor = Color.Red;
                    lblInProgress.Visible = false;
                    break;
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Closes any previous instance before creating a new one, so each download starts from a
        /// fresh FirmwareUpgrade and only one instance is held at a time.
        /// </summary>
        private void loadDLL()
        {
            if (fwuLib != null)
            {
                fwuLib.fwuClose();
                fwuLib = null;
            }
            fwuLib = new FirmwareUpgrade();
        }

        /// <summary>
        /// Each check stops at the first failure, which has already shown its own message. Names
        /// without a backslash, for the resident and Ember files, are resolved against the
        /// executable directory. Hardware mode additionally needs an existing .a00 Ember file. Only
        /// after all checks pass are the callback, file names, model, port and options handed to
        /// fwuLib.
        /// </summary>
        private bool verifySetOptions()
        {
            try
            {
                fwu_mode         fwuMode   = fwu_mode.sw_mode;
                fwu_optiLevel    fwuOptim  = fwu_optiLevel.mergeLines;

                if (!setFwFileName())
                {
                    return false;
                }
                if (!setPortOptins())
                {
                    return false;
                }
                if (rbHardware.Checked)
                {
                    fwuMode = fwu_mode.hw_mode;
                }
                if (cbDisableOptim.Checked)
                {
                    fwuOptim = fwu_optiLevel.none;
                }
                if (cbHighSpeed.Checked)
                {
                    fwuOptions.TryHighSpeed = true;
                }
                else
                {
                    fwuOptions.TryHighSpeed = false;
                }

                // update Hardware mode Emeber file
                if (!string.IsNullOrEmpty(fwuOptions.ResidentFileName) &&  !fwuOptions.ResidentFileName.Contains("\\"))
                {
                    fwuOptions.ResidentFileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + fwuOptions.ResidentFileName;
                }

                if (fwuMode == fwu_mode.hw_mode)
                {
                    if (string.IsNullOrEmpty(fwuOptions.EmberFileName))
                    {
                        showMsgBox("Set Ember file name in options file: \n" + optionsFileName);
                        return false;
                    }
                    // Unlike the firmware file check, this comparison is case-sensitive, so a name
                    // ending in ".A00" is rejected.
                    if (!fwuOptions.EmberFileName.EndsWith(".a00"))
                    {
                        showMsgBox("Ember file must be a hex file (a00)");
                        return false;
                    }
                    if (!fwuOptions.EmberFileName.Contains("\\"))
                    {
                        fwuOptions.EmberFileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + fwuOptions.EmberFileName;
                    }
                    if (!File.Exists(fwuOptions.EmberFileName))
                    {
                        showMsgBox("Ember file not found: \n" + fwuOptions.EmberFileName);
                        return false;
                    }
                }


                // The callback must be registered before fwuStartDownload so that no progress,
                // error or done message is lost.
                fwuLib.callBackFunc = new fwuCallBackDelegate(callBack);

                // Stays 0 when high speed is off; with high speed on, the library is given 115200
                // as a fixed fast rate.
                int fastDownloadFixedBaudrate = 0;
                if (fwuOptions.TryHighSpeed)
                {
                    fastDownloadFixedBaudrate = 115200;
                }

                fwuLib.fwuSetFileNames(fwuOptions.EmberFileName, fwuOptions.FirmwareFileName, fwuOptions.ResidentFileName);
                fwuLib.fwuSetDriveModel(fwuOptions.DriveModel);
                fwuLib.fwuSetComPort(fwuOptions.PortName, fwuOptions.BaudRate, fwuOptions.Protocol, fwuOptions.DriveID);

                fwuLib.fwuSetOptions(fwuMode, fwuOptim, fwuOptions.LogLevel, fastDownloadFixedBaudrate);
                logToFile("Setting: Drive Model:" + fwuOptions.DriveModel +
                            " Mode:" + fwuMode +" Fast Mode Baudrate:" + fastDownloadFixedBaudrate);
            }
            catch
            {
                showMsgBox("Error setting download options");
                return false;
            }
            return true;
        }

        /// <summary>
        /// In production mode the text box is first overwritten with the single .i00 file found
        /// next to the executable, so any typed path is ignored. An empty name fails the extension
        /// check first, so it gets the "must be a hex file" message rather than "not found".
        /// </summary>
        private bool setFwFileName()
        {
            if (fwuOptions.ProductionMode)
            {
                // file in and set fwFileName
                if (!setFileFromExeDir())
                {
                    return false;
                }
            }

            fwuOptions.FirmwareFileName = tbFwFileName.Text;
            // The extension check runs before the existence check and ignores case, as the file
            // search and the browse filter do, so ".I00" is accepted.
            if (!fwuOptions.FirmwareFileName.EndsWith(".i00", StringComparison.OrdinalIgnoreCase))
            {
                if (!fwuOptions.SilenceMode)
                {
                    showMsgBox("Firmware file must be a hex file (i00)");
                }
                return false;
            }
            if (string.IsNullOrEmpty(fwuOptions.FirmwareFileName) || !File.Exists(fwuOptions.FirmwareFileName))
            {
                if (!fwuOptions.SilenceMode)
                {
                    showMsgBox("Firmware file not found");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exactly one .i00 file must be in the executable directory; zero or several files give a
        /// message and false. An exception only writes a log line, with no message box.
        /// </summary>
        private bool setFileFromExeDir()
        {
            try
            {
                string exepath = Path.GetDirectoryName(Application.ExecutablePath);
                DirectoryInfo rootDirInfo = new DirectoryInfo(exepath);
                var filetype = "*.i00";
                FileInfo[] files = rootDirInfo.GetFiles(filetype);
                if (files.Length < 1)
                {
                    showMsgBox("No file with extension .i00 found in: " + exepath);
                    return false;
                }
                if (files.Length > 1)
                {
                    showMsgBox("Only one file with extension .i00 allowed in: " + exepath);
                    return false;
                }
                tbFwFileName.Text = files[0].FullName;
                logToFile("Setting fw file name to: " + tbFwFileName.Text);
            }
            catch
            {
                logToFile("Error setting FW File name From Exe Dir");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The port comes from the combo text, so a typed name is accepted, while the baud rate and
        /// protocol come from SelectedItem, which throws when nothing is selected. Such an
        /// exception ends in the "Critical error" box. PortName is assigned before validation, so a
        /// rejected blank name is still stored.
        /// </summary>
        private bool setPortOptins()
        {
            try
            {
                fwuOptions.PortName = cbComport.Text;
                if (string.IsNullOrWhiteSpace(fwuOptions.PortName))
                {
                    showMsgBox("Invalid port name");
                    return false;
                }
                int baudrate = 0;
                if (!int.TryParse(cbBaudrate.SelectedItem.ToString(), out baudrate))
                {
                    showMsgBox("Invalid baudrate");
                    return false;
                }
                fwuOptions.BaudRate = baudrate;

                int protocol = 6;
                string pcStr = cbProtocol.SelectedItem.ToString();
                if (pcStr.Length > 1)
                {
                    // Only the first character is kept: "7: 8-E-1" becomes "7" and parses to 7,
                    // and a typed "10" would become 1.
                    pcStr = pcStr.Remove(1);
                }
                if (!int.TryParse(pcStr, out protocol))
                {
                    showMsgBox("Invalid Protocol");
                    return false;
                }
                fwuOptions.Protocol = protocol;
                // The drive ID is copied as typed, with no check.
                fwuOptions.DriveID = tbDriveID.Text;
                logToFile("Using port: " + fwuOptions.PortName + " BR: " + fwuOptions.BaudRate + " Protocol:" + fwuOptions.Protocol);
            }
            catch 
            {
                showMsgBox("Critical error in setting com port");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the library, possibly from another thread. Nothing is done once the form's
        /// controls are disposed, and false is returned only in that case.
        /// </summary>
        bool callBack(fwu_MsgType state, int lineNum, int percent, string errMsg)
        {
            MethodInvoker inv = null;
            if (progressBar1.Disposing || progressBar1.IsDisposed) { return false; }

            // If we're not on the UI thread, go there
            if (progressBar1.InvokeRequired)
            {
                // Invoke is synchronous, so the calling thread waits while the nested call, now on
                // the UI thread, passes this test and reports the progress.
                progressBar1.Invoke(inv ?? (inv = () => { callBack(state, lineNum, percent, errMsg); }));
                return true;
            }

            // If we're here we can be sure we're on the UI thread so it's safe to interact with the controls
            ReportDownloadProgress(state, lineNum, percent, errMsg);

            if (fwuOptions.SilenceMode)
            {
                if ((state == fwu_MsgType.error) || (state == fwu_MsgType.done))
                {
                    // In silence mode the process exit code is the numeric value of the final
                    // message type, and closing the form ends the unattended run.
                    Environment.ExitCode = (int)state;
                    Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Turns one library message into label text, a log line and a progress value. done goes
        /// straight to afterDownLoad, while error and emberError finish with resetUI(false).
        /// Exceptions are caught and shown as "Error 2".
        /// </summary>
        internal void ReportDownloadProgress(fwu_MsgType msgType, int line, int percent, string msg)
        {

            if (progressBar1.Disposing || progressBar1.IsDisposed)
            {
                return;
            }

            try
            {
                string Msg = "";
                if (msg == null)
                {
                    msg = "";
                }

                switch (msgType)
                {
                    case fwu_MsgType.startFile:
                        string tMsg = msg;
                        if (tMsg.Length > maxFormLineLength)
                        {
                            // For example, with a 120-character message, 33 characters are removed
                            // from the front, leaving 87; with "..." the label text is 90
                            // characters.
                            tMsg = "..." + tMsg.Remove(0, tMsg.Length - (maxFormLineLength - 3));
                        }
                        lblMode.Text = iStr(tMsg);
                        progressBar1.Value = 0;
                        break;
                    case fwu_MsgType.log:
                    // log messages fall through and get the same "Sending line" prefix as
                    // sendingLine.
                    case fwu_MsgType.sendingLine:
                        Msg = iStr("Sending line: ") + line.ToString();
                        break;
                    case fwu_MsgType.eraseLine:
                        Msg = iStr("Sending Erase command at line: ") + line.ToString();
                        break;
                    case fwu_MsgType.error:
                        Msg = iStr("Download error");
                        // An error after a fast probe still puts the user's baud rate and protocol
                        // back into fwuOptions and the combos.
                        restoreBaderateProtocol();
                        break;
                    case fwu_MsgType.done:
                        // Returns before the label and log updates below; afterDownLoad does its
                        // own reporting.
                        afterDownLoad();
                        return;
                    case fwu_MsgType.emberError:
                        Msg = iStr("Error sending Ember program");
                        // The modal box blocks the UI thread until dismissed, and then the error
                        // path below continues.
                        showMsgBox(EmberErrorMsg);
                        break;
                }

                // Types without a case leave Msg empty, so the label reads ". " followed by the
                // raw text.
                lblProgress.Text = Msg + ". " + msg;

                if (msgType != fwu_MsgType.sendingLine)
                {
                    // Every type except sendingLine is logged with its type name and prefix;
                    // sendingLine logs only the raw text, and only when it is not blank.
                    msg = msgType.ToString() + ":" + Msg + " : " + msg;
                }

                if (!string.IsNullOrWhiteSpace(msg))
                {
                    logToFile(msg);
                }

                // msg is "sendingLine"
                if (msgType == fwu_MsgType.sendingLine && ((percent > progressBar1.Minimum) && (percent < progressBar1.Maximum)))
                {
                    progressBar1.Value = percent;
                    estimateRemainingTime(percent);
                }
                progressBar1.Refresh();

                if (msgType == fwu_MsgType.error || msgType == fwu_MsgType.emberError)
                {
                    // The error text stays in lblProgress while resetUI switches the status label
                    // to red and re-enables the buttons.
                    resetUI(false);
                }
            }
            catch
            {
                MessageBox.Show("Error 2 in report progress");
            }
        }

        /// <summary>
        /// remaining = estimatedTotalTime minus elapsed seconds, and a negative value stops
        /// updates. The countdown goes into lblRestoreParams, while lblEstimatedTime keeps the
        /// total.
        /// </summary>
        private void estimateRemainingTime(int percent)
        {
            int elapsedTimeSec = (int)(DateTime.Now - downLoadStartTime).TotalSeconds;
            string msg = "Estimated time to finish: ";

            int remainingSec = estimatedTotalTime - elapsedTimeSec;
            if (remainingSec < 0)
            {
                return;
            }
            // check num of digits change
            int numDigRemaining = (int)Math.Floor(Math.Log10(remainingSec));
            // An update needs a change larger than the digit count minus one: at 250 s left,
            // Floor(Log10(250)) = 2, so a 3-second change is needed; below 10 s any change of 1
            // second is shown.
            if (Math.Abs(lastReporteTime - remainingSec) > numDigRemaining)
            {  
                lblRestoreParams.Text = msg + remainingSec.ToString() + " Seconds.";
                lastReporteTime = remainingSec;
            }
        }

        /// <summary>
        /// Closes the library and lets pending UI work run before marking the exit safe, restoring
        /// the probe settings and showing success. It then writes one report line and resets the
        /// identity fields, so the next report cannot reuse this drive's data.
        /// </summary>
        private void afterDownLoad()
        {
            if (fwuLib != null)
            {
                fwuLib.fwuClose();
                fwuLib = null;
            }

            Application.DoEvents();
            Thread.Yield();
            safeExit = true;
            restoreBaderateProtocol();
            resetUI(true);
            newFileName = tbFwFileName.Text;
            addToReportFile("Firmware update at: Drive Serial Number: "
                            + driveSerialNumber 
                            + " Old version:" + driveOldVer
                            + " FW File:" + newFileName);
            driveSerialNumber   = "Unknown";
            driveOldVer         = "Unknown";
            newFileName         = "Unknown";
        }

        /// <summary>
        /// Only values left pending by tryConnect are restored. Each is restored independently and
        /// reset to -1, and the combos are re-selected to match.
        /// </summary>
        private void restoreBaderateProtocol()
        {
            // after tryConnect with high speed
            if (baudeRateToRestore > -1 || protocolToRestore > -1)
            {
                if (baudeRateToRestore > -1)
                {
                    fwuOptions.BaudRate = baudeRateToRestore;
                    baudeRateToRestore = -1;
                }
                if (protocolToRestore > -1)
                {
                    fwuOptions.Protocol = protocolToRestore;
                    protocolToRestore = -1;
                }
                setComCombo();
            }
        }

        /// <summary>
        /// Used for both outcomes. It closes any remaining library instance, unlocks the buttons
        /// and reports the duration since InitialGUI with two decimals, such as " 83.47 Sec". Only
        /// success clears the countdown text and moves focus to Exit.
        /// </summary>
        private void resetUI(Boolean sucess)
        {
            if (fwuLib != null)
            {
                fwuLib.fwuClose();
                fwuLib = null;
            }

            if (sucess)
            {
                setStatusLabel(statusLabel.success);
            }
            else
            {
                setStatusLabel(statusLabel.error);
            }

            safeExit = true;
            btnStart.Enabled = true;
            btnExit.Enabled = true;
            btnConnect.Enabled = true;
            Cursor = Cursors.Default;
            progressBar1.Value = 0;
            string downloadDetails = " " + (DateTime.Now - downLoadStartTime).TotalSeconds.ToString("F2") + " Sec"; 
            if (sucess)
            {
                downloadDetails = iStr("Download Successful") + downloadDetails;
                lblProgress.Text = downloadDetails;
                logToFile(downloadDetails);
                lblRestoreParams.Text = "";
                btnExit.Focus();
            }
            else
            {
                logToFile("Download Failed " + downloadDetails);
            }
        }

        /// <summary>
        /// Locks Start, Exit and Connect until resetUI, starts the clock, and recomputes the total
        /// estimate for the current file and rate.
        /// </summary>
        private void InitialGUI()
        {
            lblMode.Text = iStr("Initializing");
            lblProgress.Text = "";
            lblRestoreParams.Text = "";
            downLoadStartTime = DateTime.Now;
            lastReporteTime = 1200;
            progressBar1.Maximum = 100;
            progressBar1.Value = 0;
            Cursor = Cursors.WaitCursor;
            btnStart.Enabled = false;
            btnExit.Enabled = false;
            btnConnect.Enabled = false;
            updateTotalTime();
        }

        /// <summary>
        /// Sleeps one second on the calling thread and splits dump, plus a trailing "save ", into
        /// lines through a RichTextBox. Each line whose first space-separated word is neither empty
        /// nor "0", and each non-empty line with no space, advances the bar one step. AppendText
        /// adds "save " to the end of the last line when dump has no trailing newline.
        /// </summary>
        internal void restoreParams(ProgressBar pb, Label lblStatus)
        {
            if (string.IsNullOrEmpty(dump))
            {
                return;
            }
            Thread.Sleep(1000);
            RichTextBox temp = new RichTextBox();
            temp.Text = dump;
            temp.AppendText("save ");

            pb.Value = 0;
            pb.Step = 1;
            // The extra 50 keeps stepping alone from filling the bar; it is set to full explicitly
            // after the loop.
            pb.Maximum = temp.Lines.Count() + 50;
            lblRestoreParams.Text = "Restore parameters in process...";
            if (rbHardware.Checked)
            {
                // Wait to device reset comunication before sending paramenters
                Thread.Sleep(500);
            }
            for (var index = 0; index < temp.Lines.Count(); index++)
            {
                string word = "";
                if (temp.Lines[index].Contains(" "))
                {
                    // Examples: "P1 5" counts, " x" is skipped because the first word is empty,
                    // and "0 1" is skipped because the first word is "0".
                    word = temp.Lines[index].Split(' ')[0].Trim();
                    if (string.IsNullOrEmpty(word))
                    {
                        continue;
                    }
                    if (word == "0")
                    {
                        continue;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(temp.Lines[index]))
                    {
                        continue;
                    }
                }
                pb.PerformStep();
            }

            pb.Value = pb.Maximum;
            lblRestoreParams.Text = "Restore parameters succeed";
        }

        /// <summary>
        /// Resets the given bar and writes the failure text into the given label.
        /// </summary>
        private static void displayfailedRestore(ProgressBar pb, Label lblStatus)
        {
            pb.Value = 0;
            lblStatus.Text = "Restore Parameters Failed";
        }

        /// <summary>
        /// The dialog shows only .i00 files, starting from the current directory. The chosen path
        /// goes only into the text box; setFwFileName copies it into the options later.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            setStatusLabel(statusLabel.ready);
            openFileDialog1.Filter = "Hex Files|*.i00";
            openFileDialog1.InitialDirectory = ".";
            DialogResult res = openFileDialog1.ShowDialog();
            if (res == DialogResult.OK)
            {
                tbFwFileName.Text = openFileDialog1.FileName;
                if (tbFwFileName.Text.Length > 0)
                {
                    tbFwFileName.SelectionStart = tbFwFileName.Text.Length - 1;
                }
            }
        }

        /// <summary>
        /// Unlike saveOptions, this writes fwuOptions without re-reading the combos, so only values
        /// already stored there persist.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            if (!fwuOptions.ProductionMode)
            {
                writeXML(fwuOptions, optionsFileName);
            }
            Close();
        }

        /// <summary>
        /// With safeExit true, the form closes freely. During a download, Cancel keeps the form
        /// open; OK closes the library and waits 100 ms before closing continues. If safeExit is
        /// false but fwuLib is already null, the form closes without a prompt.
        /// </summary>
        private void FWDownloadForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (safeExit)
            {
                return;
            }
            if (fwuLib != null)
            {
                string sMessageBoxText = iStr("Download in progress. Aborting now may require downloading in hardware mode.\nOk to abort download?");
                string sCaption = iStr("Firmware download");
                DialogResult rsltMessageBox = MessageBox.Show(sMessageBoxText, sCaption, MessageBoxButtons.OKCancel);
                if (rsltMessageBox != DialogResult.OK)
                {
                    e.Cancel = true;
                    return;
                }

                fwuLib.fwuClose();
                fwuLib = null;
                Thread.Sleep(100);
            }
        }
        #endregion

        #region Modbus

        private void btnConnect_Click(object sender, EventArgs e)
        {
            setStatusLabel(statusLabel.ready);
            refreshInfo(false);
        }

        /// <summary>
        /// Calls updateDriveInfo about once a second for up to 20 seconds, counting attempts on
        /// screen; with quick failures that is about 20 attempts. While the flag is set, the drive
        /// info methods skip their error boxes and a port failure offers Retry or Cancel, where
        /// Cancel stops the loop. The Start button is relabelled Stop and restored, with the
        /// cursor, on every exit from the loop.
        /// </summary>
        private Boolean tryModbusConnect()
        {
            int timeToTryConnection = 20000;
            int delay = 1000;
            Stopwatch timer = new Stopwatch();
            int count = 0;
            bool connected = false;

            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            btnStart.Text = "&Stop";

            tryConnectionInProgress = true;
            timer.Start();
            // try connect for 20 sec
            while (timer.ElapsedMilliseconds < timeToTryConnection)
            {
                string msg = "Checking connection: " + (++count).ToString();
                lblProgress.Text = msg;
                logToFile(msg);

                // updateDriveInfo returns true without any I/O in silence or hardware mode, so the
                // loop connects on its first attempt there.
                if (updateDriveInfo())
                {
                    connected = true;
                    break;
                }
                // Pumping messages here is what lets a Stop click clear the flag checked next.
                Application.DoEvents();
                if (!tryConnectionInProgress)
                {
                    break;
                }
                Thread.Sleep(delay);
            }
            btnStart.Text = "&Start";
            Cursor = System.Windows.Forms.Cursors.Default;
            tryConnectionInProgress = false;

            if (connected)
            {
                logToFile("Connected to Drive: " + lxm28IdentificationStr.Replace("\n", " ").Replace("\r", " ").Replace("  ", " "));
            }
            return connected;
        }

        /// <summary>
        /// Clears the info labels and shows the placeholders at once, then reads the drive
        /// identity, the file version and the time estimate. It saves options even when the drive
        /// read failed. Finally it logs both detail strings and reveals the detail links.
        /// </summary>
        private void refreshInfo(Boolean silence)
        {
            if (fwuOptions.SilenceMode)
            {
                return;
            }
            try
            {
                lblDriveModel.Text = "...";
                lblDriveFwVer.Text = "...";
                lblFileName.Text = "...";
                lblFileVer.Text = "...";
                Application.DoEvents();

                updateDriveInfo();
                updateFileInfo();
                updateTotalTime();

                saveOptions();
                logToFile("File: " + FwFileDetaileStr.Replace("\n", " ").Replace("\r", " ").Replace("  ", " "));
                logToFile("Drive: " + lxm28IdentificationStr.Replace("\n", " ").Replace("\r", " ").Replace("  ", " "));
                lblDriveDetails.Visible = true;
                lblFileDetails.Visible = true;

            }
            catch
            {
                showMsgBox("Fail To Display Info");
            }
        }
        /// <summary>
        /// estimate = file size / 2 / (baud / 10), in integer seconds, plus 42 if the result
        /// exceeds 100 or plus 6 otherwise. A 1,200,000-byte file at 115200 gives 600000 / 11520 =
        /// 52, plus 6 = 58; at 19200 it gives 600000 / 1920 = 312, plus 42 = 354. The high-speed
        /// box overrides the rate with 115200, and exceptions are swallowed, leaving the label
        /// empty.
        /// </summary>
        private void updateTotalTime()
        {
            try
            {
                int estimatedExtraTime = 42;    // seconds. extra time for Ember sending and modbus check
                int baudrate;
                int filesize;

                lblEstimatedTime.Text = "";
                estimatedTotalTime = 0;
                baudrate = fwuOptions.BaudRate;
                if (cbHighSpeed.Checked)
                {
                    // this is a fixed falue for fast donload
                    baudrate = 115200;
                }
                if (string.IsNullOrWhiteSpace(fwuOptions.FirmwareFileName) || !File.Exists(fwuOptions.FirmwareFileName))
                {
                    return;
                }

                FileInfo fInfo = new FileInfo(fwuOptions.FirmwareFileName);
                filesize = (int)fInfo.Length;
                estimatedTotalTime = filesize / 2 / (baudrate / 10);  // bits per byte
                if (estimatedTotalTime > 100)
                {
                    // more than 1 minute.
                    estimatedTotalTime += estimatedExtraTime;
                }
                else
                {
                    estimatedTotalTime += 6;
                }
                lblEstimatedTime.Text = "Estimated time: " + estimatedTotalTime.ToString() + " Seconds";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true in silence or hardware mode without touching the port. Otherwise it reads
        /// the current port settings, opens the port at the user's rate, and asks for
        /// identification in the format for the configured drive model. The port is closed on every
        /// path that opened it.
        /// </summary>
        private bool updateDriveInfo()
        {
            if (fwuOptions.SilenceMode || fwuOptions.SetHwMode)
            {
                return true;
            }
            bool res  = false;
            SimpleSerialPort simpleCom = null;
            try
            {
                simpleCom = new SimpleSerialPort();
                if (setPortOptins())
                {
                    // try open port
                    if (!simpleCom.open(fwuOptions.PortName, fwuOptions.BaudRate, fwuOptions.Protocol))
                    {
                        string msg = "Fail To open port: " + fwuOptions.PortName;
                        logToFile(msg);
                        if (tryConnectionInProgress)
                        {
                            DialogResult res1 = MessageBox.Show(msg, "Error", MessageBoxButtons.RetryCancel);
                            if (res1 != DialogResult.Retry)
                            {
                                tryConnectionInProgress = false;
                            }
                        }
                        else
                        {
                            MessageBox.Show(msg, "Error", MessageBoxButtons.OK);
                        }

                        if (simpleCom != null)
                        {
                            simpleCom.close();
                        }
                        return false;
                    }
                   
                    if (fwuOptions.DriveModel == fwu_DriveModel.LXM28)
                    {
                        res = (showDriveInfoLXM28(simpleCom));
                    }
                    else
                    {
                        res = (showDriveInfoCDHD(simpleCom));
                    }
                    simpleCom.close();
                }
            }
            catch
            {
                if (simpleCom != null)
                {
                    simpleCom.close();
                }
                showMsgBox("Fail To Display Drive Info");
                return false;
            }
            return res;
        }

        /// <summary>
        /// Writes the fixed request, waits 250 ms, and then reads whatever is pending in chunks, 50
        /// ms apart, until nothing is left. Only the count of received bytes is checked before
        /// parsing; fewer than 4 bytes is a failure. A read exception shows a box but still falls
        /// through to that length check.
        /// </summary>
        private bool showDriveInfoLXM28(SimpleSerialPort simpleCom)
        {
            // Modbus over serial format: 
            // http://www.modbus.org/docs/Modbus_over_serial_line_V1_02.pdf
            // General message frame: |Address(1)|Function Code(1)|Data(n)|CRC(2)|
            // 248 = 0xF8 -> client address
            // 43  = 0x2B   -> Function code
            // 14  = 0x0E   -> Function type supported by the Servodrive
            byte[] messageArray = { 248, 43, 14, 3, 0, 237, 3 };
            simpleCom.writeByteArray(messageArray, messageArray.Length);   // 7

            // The response will be:
            // Address (1): Client Address (non echo from the driver) (1)
            // Function Code (1): Encapsulated Interface Transport (0x2B)
            // Function MEI type (1): Read Device Identification (0x0E)
            // Read Device ID Code (1): Basic Device identification (0x01)
            // Conformity Level (1): ID code supported (0x01)
            // More Follows (1): No other objects available (0x00)
            // Next Object ID (1): not upplicable (0x00)
            // Number of objects (1): could be 8 or 9. Depends on the drive.
            // Object List (9 - 10): Identification code (1), number of bytes of the identification string(1) and object identification string (n)
            // CRC (2): CRC code to verify the Modbus response.  

            byte[] receivedData = new byte[500];

            int offset = 0;
            try
            {
                int bytesReceivedCount = 0;
                // Give some delay for the response. LXM28 drive is slow.
                Thread.Sleep(250);
                while (simpleCom.myComPort.BytesToRead > 0)
                {
                    // The 500-byte buffer is the cap on the reply; reaching it ends the read with
                    // a message and false.
                    if (offset >= receivedData.Length)
                    {
                        MessageBox.Show("Error read modbus: read buffer full");
                        return false;
                    }
                    bytesReceivedCount = simpleCom.myComPort.Read(receivedData, offset, simpleCom.myComPort.BytesToRead);
                    offset += bytesReceivedCount;
                    // allow more readings
                    Thread.Sleep(50);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error read from drive\n" + e.Message);
            }

            if (offset < 4)
            {
                if (!tryConnectionInProgress)
                {
                    MessageBox.Show("Error read Modbus: response length is: " + offset.ToString());
                }
                return false;
            }
            updateDriveInfoLXM28(receivedData, offset);
            return true;
        }

        private bool showDriveInfoCDHD(SimpleSerialPort simpleCom)
        {
            string msg = "";
            string response = simpleCom.getDriveResponse("INFO");
            // A missing or short reply, or an error reply, returns false, so the connect loop
            // does not count it as connected. While the loop runs, the message box is skipped so
            // retries are not interrupted.
            if (string.IsNullOrWhiteSpace(response) || response.Length < 3)
            {
                msg = "No response from Drive ID:" + fwuOptions.DriveID +
                        " At com port: " + fwuOptions.PortName;
            }
            else if (response.ToUpper().Contains("ERR"))
            {
                msg = "Drive report error: " + response;
            }
            if (msg != "" && !tryConnectionInProgress)
            {
                showMsgBox(msg);
            }
            // The labels are updated even for an error reply, so they show whatever the keyed
            // lines contain, or nothing.
            updateDriveInfoCDHD(response);
            return msg == "";
        }

        /// <summary>
        /// Takes the text after the colon on the first line containing each key; a blank reply
        /// leaves the labels as they were.
        /// </summary>
        private void updateDriveInfoCDHD(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return;
            }
            lblDriveFwVer.Text  = getValuefromResponse(response, "Firmware Version");
            lblDriveModel.Text  = getValuefromResponse(response, "Drive model number");
        }

        /// <summary>
        /// Keeps the whole parsed text for the details link and shows only the version and model in
        /// the labels.
        /// </summary>
        private void updateDriveInfoLXM28(Byte[] response, int responseLength)
        {
            string modelName;
            string fwVersion;
            lxm28IdentificationStr = showIdentFile(response, responseLength, out modelName, out fwVersion);
            lblDriveFwVer.Text = fwVersion;
            lblDriveModel.Text = modelName;
        }

        /// <summary>
        /// Walks the reply with the shared cursor receivedBuffOffset. Each addIdItem call consumes
        /// one object, so the calls must follow the order of objects in the reply. Alongside the
        /// returned text it sets driveOldVer and driveSerialNumber for the report. The text is
        /// assembled as vendor, code and version, then the firmware date, then name, model,
        /// application, serial number and motor number.
        /// </summary>
        private string showIdentFile(Byte[] response, int responseLength, out string modelName, out string fwVersion)
        {
            // Object Id      Offset  Type         Name         Description
            // -------------- ------- ------------ ------------ ------------------------------------------
            // 0x00           0       ASCII String VendorName   ASCII Value for the vendor name
            // 0x01           *       ASCII String ProductCode  ASCII value for product code
            // 0x02           *       ASCII String ProductVer ASCII value for the product version
            // 0x03           *       ASCII String ProductName  ASCII value for the product name (description)
            // 0x04           0x80    ASCII String ModelName    ASCII value for the model name information
            // 0x05           *       ASCII String ApplName     ASCII value for the application name (project acronym)
            // 0x06           0x81    Struct TransIface         Gives Interface Transparent Ready information
            // 0x07           0x82    dword        FirmwareDate If it has it gives the Firmware Date and time to know details
            // 0x08           *       ASCII string SerialNumber Device serial number
            // 0xff00         *       LREAL        MotorNumber  Motor number
            string response1 = "";
            string modelVersion = "";
            string modelNameDetails = "";

            // skip 8 first bytes
            receivedBuffOffset = 8;
            response1 += addIdItem("Vendor Name", response);
            response1 += addIdItem("Product Code", response);
            fwVersion = addIdItem("Product Version", response);
            response1 += fwVersion;
            // Only the item name is removed, so " \t" remains at the front and the newline at the
            // end: "Product Version: \tV1.2" plus a newline becomes " \tV1.2" plus a newline.
            fwVersion = fwVersion.Replace("Product Version:","");
            driveOldVer = fwVersion.Replace("Product Version:",""); // also store value to show in reset status
            modelVersion = addIdItem("Product Name", response);
            modelName = addIdItem("Model Name", response);
            modelVersion += modelName;
            modelName = modelName.Replace("Model Name:","");
            modelVersion += addIdItem("Application Name", response);
            // This item's text is not kept; it is parsed only to advance the cursor.
            addIdItem("TransparentReadyImplementationClass", response);
            // Four more bytes are skipped after that item before the firmware date is read.
            receivedBuffOffset += 4;
            modelNameDetails = addIdItem("Firmware Date", response);
            driveSerialNumber = addIdItem("Serial Number", response);
            modelVersion += driveSerialNumber;
            driveSerialNumber = driveSerialNumber.Replace("Serial Number:","");
            modelVersion += addIdItem("Motor number", response);
           
            return response1 + modelNameDetails + modelVersion;
        }

        /// <summary>
        /// Skips the object ID byte, reads one length byte, and then converts that many bytes one
        /// by one into chars. For example, starting at 8 with 3 at index 9 and "ABC" at 10 to 12,
        /// it returns "Vendor Name: \tABC" plus a newline and leaves the cursor at 13.
        /// </summary>
        private string addIdItem(string ItemName, Byte[] response)
        {
            string info = ItemName + ": \t";
            // skip the type of data
            int strLength = 0;
            receivedBuffOffset += 1;
            strLength = response[receivedBuffOffset];
            receivedBuffOffset += 1;
            // Offset + 1 to skip the data type
            for (int i = 0 ; i < strLength; i++)
            {
                info = info + (char)response[receivedBuffOffset++];
            }
            return info + NL;
        }

        /// <summary>
        /// setFwFileName validates the file first, and in production mode may replace the path. The
        /// revision read from the file goes into the label and newFileName, and the path is stored
        /// in the options.
        /// </summary>
        private void updateFileInfo()
        {
            if (!setFwFileName())
            {
                return;
            }
            lblFileName.Text    = Path.GetFileName(tbFwFileName.Text);
            string revision   = "";
            
            // Get version info from Firmware file
            getVersionsFromFile(tbFwFileName.Text, out revision);
            lblFileVer.Text     = revision;
            newFileName         = revision;
            fwuOptions.FirmwareFileName = tbFwFileName.Text;
        }

        /// <summary>
        /// Each CR and each LF is a separate delimiter, so "a\r\nb" gives "a", "" and "b"; the
        /// empty entry never contains a key, so it does no harm.
        /// </summary>
        private string getValuefromResponse(string response, string key)
        {
            char[] delimiternl = { '\r', '\n' };

            // convert response in a lines array. Split takes 2 chars because of "CRLF"
            string[] drvResponse    = response.Split(delimiternl);
            return getValuebyKey(drvResponse, key, false);
        }
        /// <summary>
        /// With allLines, every line containing the key is collected with '#' removed and a newline
        /// after it. Otherwise the first matching line loses the key and is cut after its first
        /// colon. "Drive model number: X123" gives " X123". "# Version: 1.2.3" keyed on "#
        /// Version:" has no colon left, so " 1.2.3" is returned as it stands. No match gives "".
        /// </summary>
        private string getValuebyKey(string[] lines, string key, bool allLines = false)
        {
            string value = "";
            for (int index = 0; index < lines.Length; index++)
            {
                if (lines[index].Contains(key))
                {
                    if (allLines)
                    {
                        value  = value + lines[index].Replace("#", "") + Environment.NewLine;
                    }
                    else
                    {
                        value = value + lines[index].Replace(key, "");
                        var valueIndex = value.IndexOf(":");
                        if((valueIndex < 0) || ((valueIndex + 1) >= value.Length))
                        {
                            break;
                        }

                        value = value.Substring((value.IndexOf(":") + 1));
                        break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Reads fwuOptions.FirmwareFileName rather than fileName, which appears only in the error
        /// message; updateFileInfo has already made both the same path. It always returns true. The
        /// version is "N/A" when the file cannot be read and "" when it has no "# Version:" line.
        /// </summary>
        private Boolean getVersionsFromFile(string fileName, out string fwVersion)
        {
            fwVersion   = "N/A";

            try
            {
                StreamReader sr = new StreamReader(fwuOptions.FirmwareFileName);

                // 4 based lines file:
                char[] delimiter = new char[] { '\r', '\n' };
                string[] fwVersionlines = sr.ReadToEnd().Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                sr.Close();
                sr = null;

                fwVersion = getValuebyKey(fwVersionlines, "# Version:");
                FwFileDetaileStr = getValuebyKey(fwVersionlines, "Version", true);
            }
            catch
            {
                showMsgBox("Error reading file: " + fileName);
            }
            return true;
        }
        #endregion

        #region Log
        /// <summary>
        /// Opens, appends one timestamped line and closes on every call, so each line is written
        /// out before the call returns. Exceptions from the file are not caught here.
        /// </summary>
        internal void logToFile(string msg)
        {
            StreamWriter sw = new StreamWriter(logFileName, true);
            sw.WriteLine(DateTime.Now.ToString() + ": " + msg);
            sw.Close();
        }
        /// <summary>
        /// Strips newlines and tabs and collapses double spaces in one pass, so each report entry
        /// is one line; four spaces in a row become two.
        /// </summary>
        internal void addToReportFile(string msg)
        {
            try
            {
                StreamWriter sw = new StreamWriter(reportFileName, true);
                sw.WriteLine(DateTime.Now.ToString() + ": " + (msg.Replace("\n", "").Replace("\r", "").Replace("  ", " ").Replace("\t", "")));
                sw.Close();
            }
            catch
            {
                showMsgBox("Error sending report" + msg);
            }
        }

        /// <summary>
        /// Returns the text unchanged; all user-facing strings go through it.
        /// </summary>
        internal static string iStr(string inStr)
        {
            return inStr;
        }

        /// <summary>
        /// Every error routed here is logged first. In silence mode, instead of showing a box, the
        /// process exits with code -13, so any such error ends an unattended run.
        /// </summary>
        private void showMsgBox(string msg)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    logToFile(msg);
                }

                if (!fwuOptions.SilenceMode)
                {
                    MessageBox.Show(iStr(msg), iStr("Download Error"), MessageBoxButtons.OK);
                }
                else
                {
                    Environment.Exit(-13);
                }
            }
            catch
            {
            }
        }

        #endregion
        #region GUI
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// In silence mode the window is hidden as soon as it appears but keeps running, so
        /// callBack can still close it.
        /// </summary>
        private void FirmwareUpdateForm_Shown(object sender, EventArgs e)
        {
            if (fwuOptions.SilenceMode)
            {
                Hide();
            }
        }

        /// <summary>
        /// Shows the placeholder text until an LXM28 identification has been parsed.
        /// </summary>
        private void lblDriveDetails_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            MessageBox.Show(lxm28IdentificationStr, "Drive Identification", MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
        }

        private void lblFileDetails_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            MessageBox.Show(FwFileDetaileStr, "File Information", MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Index 4 is the "115200" entry in the order initSerialCombo builds, so the high-speed box
        /// is hidden at that rate. Hiding the box does not uncheck it, so TryHighSpeed keeps its
        /// value.
        /// </summary>
        private void cbBaudrate_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbBaudrate.SelectedIndex == 4 || (cbBaudrate.SelectedValue != null) && cbBaudrate.SelectedValue.ToString() == "115200")
            {
                cbHighSpeed.Visible = false;
            }
            else
            {
                if (!fwuOptions.ProductionMode)
                {
                    cbHighSpeed.Visible = true;
                }
            }
        }

        private void cbHighSpeed_CheckedChanged(object sender, EventArgs e)
        {
            fwuOptions.TryHighSpeed = cbHighSpeed.Checked;
        }

        private void tsmProductionMode_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already toggled Checked by the time Click fires, so the option
            // takes the new state.
            fwuOptions.ProductionMode = tsmProductionMode.Checked;
            setViewMode();
        }

        private void tsmShowLog_Click(object sender, EventArgs e)
        {
            // Opens the log file from the executable directory in Notepad; the form keeps running.
            System.Diagnostics.Process.Start("notepad", logFileName);
            System.Threading.Thread.Sleep(100);
        }

        private void tsmSaveOptions_Click(object sender, EventArgs e)
        {
            saveOptions();
        }

        private void cbConnectOnStart_CheckedChanged(object sender, EventArgs e)
        {
            fwuOptions.ConnectOnStart = cbConnectOnStart.Checked;
        }

        /// <summary>
        /// Read position in the LXM28 reply, shared by showIdentFile and addIdItem; showIdentFile
        /// resets it to 8 at the start of each parse.
        /// </summary>
        private int    receivedBuffOffset = 0;
        /// <summary>
        /// True only while tryModbusConnect polls. A Start click or a cancelled port error clears
        /// it, and the drive info methods check it to decide whether to show error boxes.
        /// </summary>
        Boolean tryConnectionInProgress = false;
        #endregion
    }
}
