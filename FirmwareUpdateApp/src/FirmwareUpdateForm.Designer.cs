namespace FirmwareUpdateApp
{
    partial class FirmwareUpdateForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FirmwareUpdateForm));
            this.btnStart = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.tbFwFileName = new System.Windows.Forms.TextBox();
            this.grpEmberMode = new System.Windows.Forms.GroupBox();
            this.rbHardware = new System.Windows.Forms.RadioButton();
            this.rbSoftware = new System.Windows.Forms.RadioButton();
            this.cbDisableOptim = new System.Windows.Forms.CheckBox();
            this.lblStatusL = new System.Windows.Forms.Label();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.grpComSetting = new System.Windows.Forms.GroupBox();
            this.cbHighSpeed = new System.Windows.Forms.CheckBox();
            this.lblProtocol = new System.Windows.Forms.Label();
            this.cbProtocol = new System.Windows.Forms.ComboBox();
            this.tbDriveID = new System.Windows.Forms.TextBox();
            this.lblDriveID = new System.Windows.Forms.Label();
            this.lblBaudrate = new System.Windows.Forms.Label();
            this.lblComPort = new System.Windows.Forms.Label();
            this.cbBaudrate = new System.Windows.Forms.ComboBox();
            this.cbComport = new System.Windows.Forms.ComboBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.cbRestoreParams = new System.Windows.Forms.CheckBox();
            this.lblRestoreParams = new System.Windows.Forms.Label();
            this.grpFileInfo = new System.Windows.Forms.GroupBox();
            this.lblFileDetails = new System.Windows.Forms.LinkLabel();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblFileNameL = new System.Windows.Forms.Label();
            this.lblFileVer = new System.Windows.Forms.Label();
            this.lblFileVerL = new System.Windows.Forms.Label();
            this.grpDriveInfo = new System.Windows.Forms.GroupBox();
            this.lblDriveDetails = new System.Windows.Forms.LinkLabel();
            this.lblDriveFwVer = new System.Windows.Forms.Label();
            this.lblDriveVerL = new System.Windows.Forms.Label();
            this.lblDriveModel = new System.Windows.Forms.Label();
            this.lblDriveModelL = new System.Windows.Forms.Label();
            this.grpFwPath = new System.Windows.Forms.GroupBox();
            this.lblProgVerL = new System.Windows.Forms.Label();
            this.lblProgVer = new System.Windows.Forms.Label();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmShowLog = new System.Windows.Forms.ToolStripMenuItem();
            this.saveOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmProductionMode = new System.Windows.Forms.ToolStripMenuItem();
            this.lblMode = new System.Windows.Forms.Label();
            this.lblEstimatedTime = new System.Windows.Forms.Label();
            this.cbConnectOnStart = new System.Windows.Forms.CheckBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.lblInProgress = new System.Windows.Forms.Label();
            this.grpEmberMode.SuspendLayout();
            this.grpComSetting.SuspendLayout();
            this.grpFileInfo.SuspendLayout();
            this.grpDriveInfo.SuspendLayout();
            this.grpFwPath.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(13, 435);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "&Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(13, 414);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(487, 12);
            this.progressBar1.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(413, 33);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(69, 23);
            this.btnBrowse.TabIndex = 3;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // tbFwFileName
            // 
            this.tbFwFileName.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.tbFwFileName.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.tbFwFileName.Location = new System.Drawing.Point(6, 35);
            this.tbFwFileName.Name = "tbFwFileName";
            this.tbFwFileName.Size = new System.Drawing.Size(401, 20);
            this.tbFwFileName.TabIndex = 4;
            // 
            // grpEmberMode
            // 
            this.grpEmberMode.Controls.Add(this.rbHardware);
            this.grpEmberMode.Controls.Add(this.rbSoftware);
            this.grpEmberMode.Location = new System.Drawing.Point(13, 286);
            this.grpEmberMode.Name = "grpEmberMode";
            this.grpEmberMode.Size = new System.Drawing.Size(188, 48);
            this.grpEmberMode.TabIndex = 10;
            this.grpEmberMode.TabStop = false;
            this.grpEmberMode.Text = "Ember Mode";
            this.grpEmberMode.Visible = false;
            // 
            // rbHardware
            // 
            this.rbHardware.AutoSize = true;
            this.rbHardware.Location = new System.Drawing.Point(79, 19);
            this.rbHardware.Name = "rbHardware";
            this.rbHardware.Size = new System.Drawing.Size(71, 17);
            this.rbHardware.TabIndex = 1;
            this.rbHardware.Text = "Hardware";
            this.rbHardware.UseVisualStyleBackColor = true;
            // 
            // rbSoftware
            // 
            this.rbSoftware.AutoSize = true;
            this.rbSoftware.Checked = true;
            this.rbSoftware.Location = new System.Drawing.Point(6, 19);
            this.rbSoftware.Name = "rbSoftware";
            this.rbSoftware.Size = new System.Drawing.Size(67, 17);
            this.rbSoftware.TabIndex = 0;
            this.rbSoftware.TabStop = true;
            this.rbSoftware.Text = "Software";
            this.rbSoftware.UseVisualStyleBackColor = true;
            // 
            // cbDisableOptim
            // 
            this.cbDisableOptim.AutoSize = true;
            this.cbDisableOptim.Location = new System.Drawing.Point(263, 346);
            this.cbDisableOptim.Name = "cbDisableOptim";
            this.cbDisableOptim.Size = new System.Drawing.Size(121, 17);
            this.cbDisableOptim.TabIndex = 17;
            this.cbDisableOptim.Text = "Disable Optimization";
            this.cbDisableOptim.UseVisualStyleBackColor = true;
            this.cbDisableOptim.Visible = false;
            // 
            // lblStatusL
            // 
            this.lblStatusL.AutoSize = true;
            this.lblStatusL.Location = new System.Drawing.Point(13, 373);
            this.lblStatusL.Name = "lblStatusL";
            this.lblStatusL.Size = new System.Drawing.Size(43, 13);
            this.lblStatusL.TabIndex = 18;
            this.lblStatusL.Text = "Status :";
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(72, 374);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(106, 13);
            this.lblProgress.TabIndex = 19;
            this.lblProgress.Tag = "";
            this.lblProgress.Text = "...                              ";
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(431, 435);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(69, 23);
            this.btnExit.TabIndex = 20;
            this.btnExit.Text = "&Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // grpComSetting
            // 
            this.grpComSetting.Controls.Add(this.cbHighSpeed);
            this.grpComSetting.Controls.Add(this.lblProtocol);
            this.grpComSetting.Controls.Add(this.cbProtocol);
            this.grpComSetting.Controls.Add(this.tbDriveID);
            this.grpComSetting.Controls.Add(this.lblDriveID);
            this.grpComSetting.Controls.Add(this.lblBaudrate);
            this.grpComSetting.Controls.Add(this.lblComPort);
            this.grpComSetting.Controls.Add(this.cbBaudrate);
            this.grpComSetting.Controls.Add(this.cbComport);
            this.grpComSetting.Location = new System.Drawing.Point(12, 27);
            this.grpComSetting.Name = "grpComSetting";
            this.grpComSetting.Size = new System.Drawing.Size(489, 79);
            this.grpComSetting.TabIndex = 21;
            this.grpComSetting.TabStop = false;
            this.grpComSetting.Text = "Serial Port Setting";
            // 
            // cbHighSpeed
            // 
            this.cbHighSpeed.AutoSize = true;
            this.cbHighSpeed.Location = new System.Drawing.Point(357, 28);
            this.cbHighSpeed.Name = "cbHighSpeed";
            this.cbHighSpeed.Size = new System.Drawing.Size(112, 17);
            this.cbHighSpeed.TabIndex = 29;
            this.cbHighSpeed.Text = "High Speed Mode";
            this.cbHighSpeed.UseVisualStyleBackColor = true;
            this.cbHighSpeed.CheckedChanged += new System.EventHandler(this.cbHighSpeed_CheckedChanged);
            // 
            // lblProtocol
            // 
            this.lblProtocol.AutoSize = true;
            this.lblProtocol.Location = new System.Drawing.Point(166, 60);
            this.lblProtocol.Name = "lblProtocol";
            this.lblProtocol.Size = new System.Drawing.Size(83, 13);
            this.lblProtocol.TabIndex = 28;
            this.lblProtocol.Text = "Protocol (P3-02)";
            // 
            // cbProtocol
            // 
            this.cbProtocol.AutoCompleteCustomSource.AddRange(new string[] {
            "115200",
            "57600",
            "38400",
            "19200",
            "9600",
            "4800"});
            this.cbProtocol.FormattingEnabled = true;
            this.cbProtocol.Location = new System.Drawing.Point(260, 55);
            this.cbProtocol.Name = "cbProtocol";
            this.cbProtocol.Size = new System.Drawing.Size(90, 21);
            this.cbProtocol.TabIndex = 5;
            // 
            // tbDriveID
            // 
            this.tbDriveID.Location = new System.Drawing.Point(64, 52);
            this.tbDriveID.Name = "tbDriveID";
            this.tbDriveID.Size = new System.Drawing.Size(69, 20);
            this.tbDriveID.TabIndex = 27;
            // 
            // lblDriveID
            // 
            this.lblDriveID.AutoSize = true;
            this.lblDriveID.Location = new System.Drawing.Point(12, 55);
            this.lblDriveID.Name = "lblDriveID";
            this.lblDriveID.Size = new System.Drawing.Size(46, 13);
            this.lblDriveID.TabIndex = 26;
            this.lblDriveID.Text = "Drive ID";
            // 
            // lblBaudrate
            // 
            this.lblBaudrate.AutoSize = true;
            this.lblBaudrate.Location = new System.Drawing.Point(163, 28);
            this.lblBaudrate.Name = "lblBaudrate";
            this.lblBaudrate.Size = new System.Drawing.Size(87, 13);
            this.lblBaudrate.TabIndex = 22;
            this.lblBaudrate.Text = "Baudrate (P3-01)";
            // 
            // lblComPort
            // 
            this.lblComPort.AutoSize = true;
            this.lblComPort.Location = new System.Drawing.Point(12, 28);
            this.lblComPort.Name = "lblComPort";
            this.lblComPort.Size = new System.Drawing.Size(46, 13);
            this.lblComPort.TabIndex = 21;
            this.lblComPort.Text = "Comport";
            // 
            // cbBaudrate
            // 
            this.cbBaudrate.FormattingEnabled = true;
            this.cbBaudrate.Location = new System.Drawing.Point(260, 24);
            this.cbBaudrate.Name = "cbBaudrate";
            this.cbBaudrate.Size = new System.Drawing.Size(90, 21);
            this.cbBaudrate.TabIndex = 19;
            this.cbBaudrate.SelectedIndexChanged += new System.EventHandler(this.cbBaudrate_SelectedIndexChanged);
            // 
            // cbComport
            // 
            this.cbComport.FormattingEnabled = true;
            this.cbComport.Location = new System.Drawing.Point(65, 24);
            this.cbComport.Name = "cbComport";
            this.cbComport.Size = new System.Drawing.Size(69, 21);
            this.cbComport.TabIndex = 18;
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(425, 290);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(69, 23);
            this.btnConnect.TabIndex = 25;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // cbRestoreParams
            // 
            this.cbRestoreParams.AutoSize = true;
            this.cbRestoreParams.Checked = true;
            this.cbRestoreParams.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbRestoreParams.Location = new System.Drawing.Point(263, 323);
            this.cbRestoreParams.Name = "cbRestoreParams";
            this.cbRestoreParams.Size = new System.Drawing.Size(119, 17);
            this.cbRestoreParams.TabIndex = 24;
            this.cbRestoreParams.Text = "Restore Parameters";
            this.cbRestoreParams.UseVisualStyleBackColor = true;
            this.cbRestoreParams.Visible = false;
            // 
            // lblRestoreParams
            // 
            this.lblRestoreParams.AutoSize = true;
            this.lblRestoreParams.Location = new System.Drawing.Point(13, 391);
            this.lblRestoreParams.Name = "lblRestoreParams";
            this.lblRestoreParams.Size = new System.Drawing.Size(106, 13);
            this.lblRestoreParams.TabIndex = 23;
            this.lblRestoreParams.Text = "...                              ";
            // 
            // grpFileInfo
            // 
            this.grpFileInfo.Controls.Add(this.lblFileDetails);
            this.grpFileInfo.Controls.Add(this.lblFileName);
            this.grpFileInfo.Controls.Add(this.lblFileNameL);
            this.grpFileInfo.Controls.Add(this.lblFileVer);
            this.grpFileInfo.Controls.Add(this.lblFileVerL);
            this.grpFileInfo.Location = new System.Drawing.Point(13, 182);
            this.grpFileInfo.Name = "grpFileInfo";
            this.grpFileInfo.Size = new System.Drawing.Size(236, 93);
            this.grpFileInfo.TabIndex = 25;
            this.grpFileInfo.TabStop = false;
            this.grpFileInfo.Text = "File Info";
            // 
            // lblFileDetails
            // 
            this.lblFileDetails.AutoSize = true;
            this.lblFileDetails.Location = new System.Drawing.Point(12, 74);
            this.lblFileDetails.Name = "lblFileDetails";
            this.lblFileDetails.Size = new System.Drawing.Size(88, 13);
            this.lblFileDetails.TabIndex = 3;
            this.lblFileDetails.TabStop = true;
            this.lblFileDetails.Text = "Show File Details";
            this.lblFileDetails.Visible = false;
            this.lblFileDetails.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblFileDetails_LinkClicked);
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(75, 23);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(16, 13);
            this.lblFileName.TabIndex = 2;
            this.lblFileName.Text = "...";
            // 
            // lblFileNameL
            // 
            this.lblFileNameL.AutoSize = true;
            this.lblFileNameL.Location = new System.Drawing.Point(12, 23);
            this.lblFileNameL.Name = "lblFileNameL";
            this.lblFileNameL.Size = new System.Drawing.Size(38, 13);
            this.lblFileNameL.TabIndex = 1;
            this.lblFileNameL.Text = "Name:";
            // 
            // lblFileVer
            // 
            this.lblFileVer.AutoSize = true;
            this.lblFileVer.Location = new System.Drawing.Point(75, 46);
            this.lblFileVer.Name = "lblFileVer";
            this.lblFileVer.Size = new System.Drawing.Size(16, 13);
            this.lblFileVer.TabIndex = 0;
            this.lblFileVer.Text = "...";
            // 
            // lblFileVerL
            // 
            this.lblFileVerL.AutoSize = true;
            this.lblFileVerL.Location = new System.Drawing.Point(12, 46);
            this.lblFileVerL.Name = "lblFileVerL";
            this.lblFileVerL.Size = new System.Drawing.Size(45, 13);
            this.lblFileVerL.TabIndex = 0;
            this.lblFileVerL.Text = "Version:";
            // 
            // grpDriveInfo
            // 
            this.grpDriveInfo.Controls.Add(this.lblDriveDetails);
            this.grpDriveInfo.Controls.Add(this.lblDriveFwVer);
            this.grpDriveInfo.Controls.Add(this.lblDriveVerL);
            this.grpDriveInfo.Controls.Add(this.lblDriveModel);
            this.grpDriveInfo.Controls.Add(this.lblDriveModelL);
            this.grpDriveInfo.Location = new System.Drawing.Point(263, 182);
            this.grpDriveInfo.Name = "grpDriveInfo";
            this.grpDriveInfo.Size = new System.Drawing.Size(238, 93);
            this.grpDriveInfo.TabIndex = 26;
            this.grpDriveInfo.TabStop = false;
            this.grpDriveInfo.Text = "Drive Info";
            // 
            // lblDriveDetails
            // 
            this.lblDriveDetails.AutoSize = true;
            this.lblDriveDetails.Location = new System.Drawing.Point(11, 74);
            this.lblDriveDetails.Name = "lblDriveDetails";
            this.lblDriveDetails.Size = new System.Drawing.Size(97, 13);
            this.lblDriveDetails.TabIndex = 3;
            this.lblDriveDetails.TabStop = true;
            this.lblDriveDetails.Text = "Show Drive Details";
            this.lblDriveDetails.Visible = false;
            this.lblDriveDetails.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblDriveDetails_LinkClicked);
            // 
            // lblDriveFwVer
            // 
            this.lblDriveFwVer.AutoSize = true;
            this.lblDriveFwVer.Location = new System.Drawing.Point(87, 44);
            this.lblDriveFwVer.Name = "lblDriveFwVer";
            this.lblDriveFwVer.Size = new System.Drawing.Size(16, 13);
            this.lblDriveFwVer.TabIndex = 2;
            this.lblDriveFwVer.Text = "...";
            // 
            // lblDriveVerL
            // 
            this.lblDriveVerL.AutoSize = true;
            this.lblDriveVerL.Location = new System.Drawing.Point(11, 44);
            this.lblDriveVerL.Name = "lblDriveVerL";
            this.lblDriveVerL.Size = new System.Drawing.Size(45, 13);
            this.lblDriveVerL.TabIndex = 1;
            this.lblDriveVerL.Text = "Version:";
            // 
            // lblDriveModel
            // 
            this.lblDriveModel.AutoSize = true;
            this.lblDriveModel.Location = new System.Drawing.Point(87, 20);
            this.lblDriveModel.Name = "lblDriveModel";
            this.lblDriveModel.Size = new System.Drawing.Size(16, 13);
            this.lblDriveModel.TabIndex = 0;
            this.lblDriveModel.Text = "...";
            // 
            // lblDriveModelL
            // 
            this.lblDriveModelL.AutoSize = true;
            this.lblDriveModelL.Location = new System.Drawing.Point(11, 20);
            this.lblDriveModelL.Name = "lblDriveModelL";
            this.lblDriveModelL.Size = new System.Drawing.Size(67, 13);
            this.lblDriveModelL.TabIndex = 0;
            this.lblDriveModelL.Text = "Drive Model:";
            // 
            // grpFwPath
            // 
            this.grpFwPath.Controls.Add(this.tbFwFileName);
            this.grpFwPath.Controls.Add(this.btnBrowse);
            this.grpFwPath.Location = new System.Drawing.Point(12, 113);
            this.grpFwPath.Name = "grpFwPath";
            this.grpFwPath.Size = new System.Drawing.Size(488, 65);
            this.grpFwPath.TabIndex = 27;
            this.grpFwPath.TabStop = false;
            this.grpFwPath.Text = "Firmware Path";
            // 
            // lblProgVerL
            // 
            this.lblProgVerL.AutoSize = true;
            this.lblProgVerL.Location = new System.Drawing.Point(13, 478);
            this.lblProgVerL.Name = "lblProgVerL";
            this.lblProgVerL.Size = new System.Drawing.Size(69, 13);
            this.lblProgVerL.TabIndex = 28;
            this.lblProgVerL.Text = "Tool Version:";
            // 
            // lblProgVer
            // 
            this.lblProgVer.AutoSize = true;
            this.lblProgVer.Location = new System.Drawing.Point(91, 478);
            this.lblProgVer.Name = "lblProgVer";
            this.lblProgVer.Size = new System.Drawing.Size(40, 13);
            this.lblProgVer.TabIndex = 29;
            this.lblProgVer.Text = "1.0.0.1";
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(251)))));
            this.menuStrip1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.viewToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(524, 24);
            this.menuStrip1.TabIndex = 30;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmShowLog,
            this.saveOptionsToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // tsmShowLog
            // 
            this.tsmShowLog.Name = "tsmShowLog";
            this.tsmShowLog.Size = new System.Drawing.Size(143, 22);
            this.tsmShowLog.Text = "&Show Log";
            this.tsmShowLog.Click += new System.EventHandler(this.tsmShowLog_Click);
            // 
            // saveOptionsToolStripMenuItem
            // 
            this.saveOptionsToolStripMenuItem.Name = "saveOptionsToolStripMenuItem";
            this.saveOptionsToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.saveOptionsToolStripMenuItem.Text = "Save &Options";
            this.saveOptionsToolStripMenuItem.Click += new System.EventHandler(this.tsmSaveOptions_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmProductionMode});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.viewToolStripMenuItem.Text = "&View";
            // 
            // tsmProductionMode
            // 
            this.tsmProductionMode.CheckOnClick = true;
            this.tsmProductionMode.Name = "tsmProductionMode";
            this.tsmProductionMode.Size = new System.Drawing.Size(167, 22);
            this.tsmProductionMode.Text = "&Production mode";
            this.tsmProductionMode.Click += new System.EventHandler(this.tsmProductionMode_Click);
            // 
            // lblMode
            // 
            this.lblMode.AutoSize = true;
            this.lblMode.Location = new System.Drawing.Point(13, 355);
            this.lblMode.Name = "lblMode";
            this.lblMode.Size = new System.Drawing.Size(106, 13);
            this.lblMode.TabIndex = 31;
            this.lblMode.Text = "...                              ";
            // 
            // lblEstimatedTime
            // 
            this.lblEstimatedTime.AutoSize = true;
            this.lblEstimatedTime.Location = new System.Drawing.Point(13, 337);
            this.lblEstimatedTime.Name = "lblEstimatedTime";
            this.lblEstimatedTime.Size = new System.Drawing.Size(106, 13);
            this.lblEstimatedTime.TabIndex = 32;
            this.lblEstimatedTime.Text = "...                              ";
            // 
            // cbConnectOnStart
            // 
            this.cbConnectOnStart.AutoSize = true;
            this.cbConnectOnStart.Location = new System.Drawing.Point(94, 438);
            this.cbConnectOnStart.Name = "cbConnectOnStart";
            this.cbConnectOnStart.Size = new System.Drawing.Size(108, 17);
            this.cbConnectOnStart.TabIndex = 34;
            this.cbConnectOnStart.Text = "Connect On Start";
            this.cbConnectOnStart.UseVisualStyleBackColor = true;
            this.cbConnectOnStart.CheckedChanged += new System.EventHandler(this.cbConnectOnStart_CheckedChanged);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // lblInProgress
            // 
            this.lblInProgress.AutoSize = true;
            this.lblInProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblInProgress.ForeColor = System.Drawing.Color.RoyalBlue;
            this.lblInProgress.Location = new System.Drawing.Point(71, 269);
            this.lblInProgress.Name = "lblInProgress";
            this.lblInProgress.Size = new System.Drawing.Size(366, 20);
            this.lblInProgress.TabIndex = 35;
            this.lblInProgress.Text = "Download In Progress. Do Not Disconnect !!!";
            this.lblInProgress.Visible = false;
            // 
            // FirmwareUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(251)))));
            this.ClientSize = new System.Drawing.Size(524, 498);
            this.Controls.Add(this.lblInProgress);
            this.Controls.Add(this.cbConnectOnStart);
            this.Controls.Add(this.lblEstimatedTime);
            this.Controls.Add(this.lblMode);
            this.Controls.Add(this.lblProgVer);
            this.Controls.Add(this.lblProgVerL);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.grpFwPath);
            this.Controls.Add(this.grpDriveInfo);
            this.Controls.Add(this.grpFileInfo);
            this.Controls.Add(this.cbRestoreParams);
            this.Controls.Add(this.lblRestoreParams);
            this.Controls.Add(this.grpComSetting);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.lblStatusL);
            this.Controls.Add(this.cbDisableOptim);
            this.Controls.Add(this.grpEmberMode);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.btnStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "FirmwareUpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Firmware Update Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FWDownloadForm_FormClosing);
            this.Shown += new System.EventHandler(this.FirmwareUpdateForm_Shown);
            this.grpEmberMode.ResumeLayout(false);
            this.grpEmberMode.PerformLayout();
            this.grpComSetting.ResumeLayout(false);
            this.grpComSetting.PerformLayout();
            this.grpFileInfo.ResumeLayout(false);
            this.grpFileInfo.PerformLayout();
            this.grpDriveInfo.ResumeLayout(false);
            this.grpDriveInfo.PerformLayout();
            this.grpFwPath.ResumeLayout(false);
            this.grpFwPath.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.TextBox tbFwFileName;
        private System.Windows.Forms.GroupBox grpEmberMode;
        private System.Windows.Forms.RadioButton rbHardware;
        private System.Windows.Forms.RadioButton rbSoftware;
        private System.Windows.Forms.CheckBox cbDisableOptim;
        private System.Windows.Forms.Label lblStatusL;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.GroupBox grpComSetting;
        private System.Windows.Forms.ComboBox cbBaudrate;
        private System.Windows.Forms.ComboBox cbComport;
        private System.Windows.Forms.Label lblBaudrate;
        private System.Windows.Forms.Label lblComPort;
        private System.Windows.Forms.CheckBox cbRestoreParams;
        private System.Windows.Forms.Label lblRestoreParams;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.GroupBox grpFileInfo;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.Label lblFileNameL;
        private System.Windows.Forms.Label lblFileVer;
        private System.Windows.Forms.Label lblFileVerL;
        private System.Windows.Forms.GroupBox grpDriveInfo;
        private System.Windows.Forms.Label lblDriveFwVer;
        private System.Windows.Forms.Label lblDriveVerL;
        private System.Windows.Forms.Label lblDriveModel;
        private System.Windows.Forms.Label lblDriveModelL;
        private System.Windows.Forms.GroupBox grpFwPath;
        private System.Windows.Forms.Label lblDriveID;
        private System.Windows.Forms.TextBox tbDriveID;
        private System.Windows.Forms.Label lblProgVerL;
        private System.Windows.Forms.Label lblProgVer;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.Label lblMode;
        private System.Windows.Forms.Label lblProtocol;
        private System.Windows.Forms.ComboBox cbProtocol;
        private System.Windows.Forms.LinkLabel lblDriveDetails;
        private System.Windows.Forms.LinkLabel lblFileDetails;
        private System.Windows.Forms.CheckBox cbHighSpeed;
        private System.Windows.Forms.Label lblEstimatedTime;
        private System.Windows.Forms.ToolStripMenuItem tsmShowLog;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tsmProductionMode;
        private System.Windows.Forms.CheckBox cbConnectOnStart;
        private System.Windows.Forms.ToolStripMenuItem saveOptionsToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label lblInProgress;
    }
}
