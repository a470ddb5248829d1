/*
 * Holds the settings for one firmware update run: serial port and baud rate, protocol, drive ID
 * and model, the firmware, resident and Ember file names, and flags for hardware mode, parameter
 * restore, logging and start-up behaviour. The constructor assigns defaults, so a new instance is
 * usable before any property is set.
 */
using System.Xml.Serialization;
using FirmwareUpdate;

namespace FirmwareUpdateApp
{
    // Firmware Updater options
    public class FwuOptions
    {
        public string PortName { get; set; }
        public string FirmwareFileName { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// Not assigned in setDefaults, so a new instance keeps the int default of 0.
        /// </summary>
        public int Protocol { get; set; }
        public string DriveID { get; set; }
        public fwu_DriveModel DriveModel { get; set; }
        public bool SetHwMode { get; set; }
        public bool AllowHwMode { get; set; }
        public bool AllowRestoreParameters { get; set; }
        public bool AllowDisableOpti { get; set; }
        public bool AutoStart { get; set; }
        public bool SilenceMode { get; set; }
        public fwu_logLevel LogLevel { get; set; }
        public string EmberFileName { get; set; }
        public string ResidentFileName { get; set; }
        public bool TryHighSpeed { get; set; }
        public bool ProductionMode { get; set; }
        public bool ConnectOnStart { get; set; }

        public FwuOptions()
        {
            // Runs before any caller can set properties, so values assigned after construction
            // replace these defaults.
            setDefaults();
        }

        private void setDefaults()
        {
            PortName = "COM2";
            FirmwareFileName = "Drive_FW.i00";
            ResidentFileName = "Resident.i00";
            EmberFileName = "Ember.a00";
            DriveModel = fwu_DriveModel.CDHD;
            BaudRate = 115200;
            // The drive ID is kept as text, defaulting to "0".
            DriveID = "0";
            AllowHwMode = false;
            SetHwMode = false;
            AllowRestoreParameters = false;
            AllowDisableOpti = false;
            LogLevel = fwu_logLevel.logLine;
            AutoStart = false;
            SilenceMode = false;
            TryHighSpeed = false;
            ProductionMode = false;
            ConnectOnStart = false;
        }
    }
}
