/*
 * Runs a firmware update over a serial port. Callers set file names, port, model and options
 * through the setters, then fwuStartDownload checks the drive's resident version, may first flash
 * a matching resident file on the calling thread, and hands the firmware transfer to a background
 * thread. The worker can first stream the Ember file byte by byte with echo checks. It then
 * prepares the drive (mode switch, version probe, disable prompt, faster baud rate), sends EMBER
 * and feeds each erase line and merged data record as an escaped binary packet, waiting for the
 * drive's reply after each one. Progress and errors go through callBackFunc, and fwuClose or a
 * false return from that callback stops the send loops. The current line index, the retry flags
 * and the open port live in fields shared by all these steps, and doDownload aborts any earlier
 * worker before starting a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;
using System.Reflection;


namespace FirmwareUpdate
{
    public class FirmwareUpgrade
    {
        /// <summary>
        /// Extra resends of one packet after its first send fails; tryReSendingPackets loops while
        /// attempt++ &lt; 2, so a packet goes out at most three times in all.
        /// </summary>
        const int maxRetrySendingLine = 2;
        /// <summary>
        /// Whole-file attempts in downloadFWandRetry; the loop runs attempts 1 and 2, and only a
        /// retryFile result from the first leads to the second.
        /// </summary>
        const int maxRetrySendingFile = 2;
        /// <summary>
        /// Length of every packet buffer; tryMergeLines caps a merged record at 0xfa (250) data
        /// bytes, and 250 plus start char, count, two address bytes, type and checksum gives
        /// exactly 256 entries.
        /// </summary>
        const int PKT_SIZE_MAX = 256;
         
        #region private vars
        /// <summary>
        /// Set by fwuClose and cleared by fwuStartDownload; the send loops return
        /// fwu_status.exception when they see it, and reportError and reportProgress report nothing
        /// while it is true.
        /// </summary>
        private bool forceClose = false;
        /// <summary>
        /// One port object is reused for every open and close in the class; reportError closes it,
        /// so code that goes on after an error works on a closed port until open is called again,
        /// as resetComPort does.
        /// </summary>
        private SimpleSerialPort fwuComPort = new SimpleSerialPort();
        /// <summary>
        /// Default paths are relative to the working directory; setResigentFileName later rebuilds
        /// residentFileName from its directory part.
        /// </summary>
        private string emberFileName = @".\Ember.a00";
        private string fwFileName = @".\Drive_FW.i00";
        private string residentFileName = @".\Resident.i00";

        private string portName = "COM2";
        private int baudRate = 115200;
        private int protocol = 7;
        /// <summary>
        /// Sent by trySendDriveID as a backslash, the ID and CR; fwuValid forces it to "0" for the
        /// model that gets no version check.
        /// </summary>
        private string driveID = "";
        /// <summary>
        /// In hw_mode the worker streams the Ember file first and skips both the resident check and
        /// the drive preparation in downloadFWandRetry.
        /// </summary>
        private fwu_mode emberMode = fwu_mode.sw_mode;
        private fwu_optiLevel optLevel = fwu_optiLevel.mergeLines;
        private fwu_logLevel logLevel = fwu_logLevel.logSection;
        public fwuCallBackDelegate callBackFunc = null;
        private bool forceProtocol = false;
        /// <summary>
        /// Zero keeps baudRate for the whole transfer; a positive value is switched to in
        /// tryHighSpeed after the drive is prepared.
        /// </summary>
        private int fastModeBaudrate = 0;
        private fwu_DriveModel driveModel = fwu_DriveModel.CDHD;
        /// <summary>
        /// Token or line count of the file being sent, set by sendEmber and downloadFWandRetry;
        /// reportProgress divides by it.
        /// </summary>
        private int totalLinesInFile = 1;
        /// <summary>
        /// Index of the next line to send; downLoadFWonce, sendDataLines and restartAndRetry all
        /// move it, and reportProgress and the error texts read it.
        /// </summary>
        private int currentLineInFile = 0;
        /// <summary>
        /// Static, so every instance shares one value; sendEmber, downloadFWandRetry and
        /// downLoadFWonce reset it to 0 when they start.
        /// </summary>
        private static long lastLineShown = 0;
        private Thread downloadThread;
        /// <summary>
        /// Allows the restart-and-resume path in downLoadFWonce once; it is set false on first use
        /// and nothing in this class sets it back.
        /// </summary>
        private bool tryResetAndContinue = true;
        /// <summary>
        /// Counts erase lines on this instance across files, since nothing resets it; the restart
        /// path is only tried once it exceeds 2.
        /// </summary>
        private int eraseLineCounter = 0;
        /// <summary>
        /// Holds the index just after the most recent erase line, because it is read after
        /// currentLineInFile has been incremented; restartAndRetry resumes there.
        /// </summary>
        int eraseLineNymber = 0;


        /// <summary>
        /// Filled by getDriveVer along with driveFPGAVer, which checkVersion tests for "NA".
        /// </summary>
        private string driveFirmweareVer = "";
        private string driveFPGAVer = "";
        /// <summary>
        /// Used by hexStrToShort for every hex parse in the class.
        /// </summary>
        private CultureInfo provider = new CultureInfo("en-US");


        #endregion

        /// <summary>
        ///  fw Update functions:
        ///  fwuSetFileNames
        ///  fwuSetComPort
        ///  fwuSetOptions
        ///  fwuStartDownload
        ///  fwuClose
        ///  CheckCompetability
        /// </summary>

        public fwu_status fwuSetFileNames(string _emberFileName, string _fwFileName, string _residentFileName)
        {
            // The names are stored as given; nothing checks them until the files are read, and
            // residentFileName may later be replaced by setResigentFileName.
            emberFileName = _emberFileName;
            fwFileName = _fwFileName;
            residentFileName = _residentFileName;
            
            return fwu_status.success;
        }

        public fwu_status fwuSetDriveModel(fwu_DriveModel _driveModel = fwu_DriveModel.CDHD)
        {
            driveModel = _driveModel;
         
            return fwu_status.success;
        }


        /// <summary>
        /// Stores the settings every open() in this class uses; the _protocol default here is 6
        /// while the field starts at 7, so omitting it changes the protocol.
        /// </summary>
        public fwu_status fwuSetComPort(string _portName, int _baudRate = 115200, int _protocol = 6, string _driveID = "")
        {
            portName = _portName;
            baudRate = _baudRate;
            driveID = _driveID;
            protocol = _protocol;

            return fwu_status.success;
        }
        
        public fwu_status fwuSetOptions(fwu_mode _emberMode, fwu_optiLevel _optLevel = fwu_optiLevel.mergeLines, fwu_logLevel _logLevel = fwu_logLevel.logSection, int _fastModeBaudrate = 0)
        {
            // An optLevel other than mergeLines makes tryMergeLines refuse, so each data record
            // goes out as its own packet.
            emberMode = _emberMode;
            optLevel = _optLevel;
            logLevel = _logLevel;
            fastModeBaudrate = _fastModeBaudrate;
           
            return fwu_status.success;
        }

        public fwu_status fwuCheckCompetability()
        {
            // Returns success without any check; the version test actually runs inside
            // fwuStartDownload.
            return fwu_status.success;
        }

        public fwu_status fwuClose()
        {
            // Raising the flag before closing lets the worker loops stop at their next check, and
            // reportError stays silent about the port closing under them.
            forceClose = true;
            try
            {
                if (fwuComPort != null)
                {
                    fwuComPort.close();
                }
            }
            catch
            {
                showMsgBox("Error closing lib");
            }
            return fwu_status.success;
        }
        public fwu_status fwuStartDownload()
        {
            // Validation and the resident check run on the calling thread; the return value is
            // doDownload's, which is success as soon as the worker starts, while the firmware
            // result arrives later through callBackFunc as done or error.
            reportProgress("Starting Lib Validate", fwu_MsgType.log);
            if (!fwuValid())
            {
                reportError("Invalid setting", fwu_MsgType.error);
                return fwu_status.error;
            }

            // The resident check is skipped for the model fwuValid pins to ID 0 and in hw_mode; a
            // failed check only warns and the download goes ahead.
            if (driveModel != fwu_DriveModel.LXM28)
            {
                if (emberMode != fwu_mode.hw_mode)
                {
                    if (!verifyVersions())
                    {
                        reportProgress("Compatibility test fail, Continue anyway ", fwu_MsgType.warning);
                    }
                }
            }
            
            // Cleared after verifyVersions so that an earlier fwuClose does not stop the new
            // worker at its first check.
            forceClose = false;
            return doDownload();
        }

        /// <summary>
        /// True when the firmware erases above 0x400000 and the drive resident compares older than
        /// 0.1.7. compareVerStrings skips the first part, so resident 1.1.5 gives 7 &gt; 5, result
        /// 1, and replacement is needed, while 2.1.7 compares equal and is not.
        /// </summary>
        private bool checkNeed_132_142(string driveResidentVer)
        {
            try
            {

                //check the new firmware for residents to replace
                if (!fwRequiresResident017())
                {
                    return false;
                }
                //dont check future versions
                if (compareResVersions("0.1.7", driveResidentVer))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                reportError("Exception checking version 132-142  " + ex.Message, fwu_MsgType.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the firmware file's Version is not older than 1.6.0 and the resident is below
        /// x.2.0 in its later parts: firmware 1.5.9 gives compareVerStrings("1.6.0", "1.5.9") = 1
        /// and stops, while firmware 1.6.2 with resident 1.1.4 goes on and "x.2.0" beats "1.1.4",
        /// so true.
        /// </summary>
        private bool checkNeed_15_16(string driveResidentVer)
        {
            try
            {
                //check the new firmware for residents to replace
                string strFwVersion = getValuefromFile(fwFileName, "Version:");

                // getValuefromFile gives "" when no line has the key and "NA" when the file can't
                // be read; "NA" has one part, so compareVerStrings returns 1 at its second part
                // and no replacement is asked for.
                if (string.IsNullOrWhiteSpace(strFwVersion))
                {
                    return false;
                }

                int res = compareVerStrings("1.6.0", strFwVersion);
                if (res == 1)
                {
                    return false; //no need for 15:16
                }

                //dont check future versions
                if (compareResVersions("x.2.0", driveResidentVer))
                {
                    return false; // no need for future res 1.6.x
                }
            }
            catch (Exception ex)
            {
                reportError("Exception checking residents version 1.5-1.6  " + ex.Message, fwu_MsgType.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when the resident version can't be read or a needed resident update fails,
        /// true when none is needed or it succeeded. The resident goes through the same download
        /// path as firmware, then the drive gets about eight seconds to restart, four in
        /// replaceResident and four here.
        /// </summary>
        private bool verifyVersions()
        {
            bool needsReplaceResident = false;
            
            string driveResidentVer = "";
            try
            {
                driveResidentVer = getDriveVer();
                if (string.IsNullOrWhiteSpace(driveResidentVer))
                {
                    return false;
                }

                // The second check runs only when the first says no; either one alone is enough to
                // replace the resident.
                needsReplaceResident = checkNeed_132_142(driveResidentVer); 
                if (needsReplaceResident == false)
                {
                    needsReplaceResident = checkNeed_15_16(driveResidentVer);
                }

                if (needsReplaceResident == false)
                {
                    return true;
                }

                // The file is picked from the leading digit of the drive's resident version before
                // the existence check below.
                setResigentFileName(driveResidentVer);

                reportProgress("Resident in drive: " + driveResidentVer + ", Higher Resident required for this Firmware file. Downloading Resident from file: " + residentFileName, fwu_MsgType.warning);

                if (string.IsNullOrWhiteSpace(residentFileName) || !File.Exists(residentFileName))
                {
                    reportError("Resident file not found: " + residentFileName, fwu_MsgType.error);
                    return false;
                }

                reportProgress("Update Resident  ", fwu_MsgType.startFile);

                if (replaceResident() == false)
                {
                    reportError("Fatal error when replacing Resident file: " + residentFileName, fwu_MsgType.error);
                    return false;
                }

                reportProgress("Restarting Drive", fwu_MsgType.startFile);

                Thread.Sleep(4000);

            }
            catch (Exception ex)
            {
                reportError("Exception checking version compatibility with resident: " + ex.Message, fwu_MsgType.error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Keeps the directory of the current residentFileName and swaps in one of three fixed
        /// names chosen by a leading "0.", "1.", "2." or "3."; both 0. and 1. map to the first
        /// name. An unknown prefix keeps that first name and shows a modal box, blocking the caller
        /// until it is closed.
        /// </summary>
        private void setResigentFileName(string driveResidentVer)
        {
            try
            {
                // For the default ".\Resident.i00" GetDirectoryName returns ".", so the result is
                // ".\" plus the chosen name.
                string dir = Path.GetDirectoryName(residentFileName) + "\\";

                string CDHD_Res = @"HD_Resident.i00";
                string DDHD_Res = @"DDHD_Resident.i00";
                string LXM28_Res = @"LXM28_Resident.i00";
                residentFileName = dir + CDHD_Res;

                if (driveResidentVer.StartsWith("0."))
                {                    
                    residentFileName = dir + CDHD_Res;
                }
                else if (driveResidentVer.StartsWith("1."))
                {
                    residentFileName = dir + CDHD_Res;
                }
                else if (driveResidentVer.StartsWith("2."))
                {
                    residentFileName = dir + DDHD_Res;
                }
                else if (driveResidentVer.StartsWith("3."))
                {
                    residentFileName = dir + LXM28_Res;
                }
                else 
                {
                    MessageBox.Show("Un known resident version in drive: " + driveResidentVer);
                }
            }
            catch
            {
                MessageBox.Show("Un known error 1 Drive resident ver: " + driveResidentVer + "\nResident File Name: " + residentFileName);
            }
        }

        /// <summary>
        /// Reads the whole file, splits it on CR and LF dropping empty lines, and returns the
        /// trimmed value from getValuebyKey; any read error shows a box and yields "NA".
        /// </summary>
        private string getValuefromFile(string fileName, string key)
        {
            StreamReader myResFile;
            try
            {
                myResFile = new StreamReader(fileName);
                char[] delimiterChars = { '\r', '\n' }; //"\r\n"
                string[] resFileLines = myResFile.ReadToEnd().Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                myResFile.Close();
                myResFile = null;

                return getValuebyKey(resFileLines, key);
            }
            catch
            {
                showMsgBox("Error reading file: " + fileName);
            }
            return "NA";
        }

        private bool replaceResident()
        {
            // Any status but success, including exception after fwuClose, counts as failure here.
            if (downloadFWandRetry(residentFileName) != fwu_status.success)
            {
                return false;
            }
            Thread.Sleep(4000);
            return true;
        }

        /// <summary>
        /// True when the drive's version equals or is newer than the required one
        /// (compareVerStrings result 0 or 2); -1 from empty input or an exception counts as a fail.
        /// </summary>
        private bool compareResVersions(string requredResidentVer, string driveResidentVer)
        {
            int res = compareVerStrings(requredResidentVer, driveResidentVer);
            if (res == 0 || res == 2)
            {
                return true;  //OK
            }
            return false;  //fail
        }

        /// <summary>
        /// Opens the port, selects the drive ID and sends VER, then stores the firmware and FPGA
        /// values in fields and returns the resident value. The port stays open on success; it is
        /// closed on an empty reply or an exception, and those cases, like a failed open, return an
        /// empty string.
        /// </summary>
        internal string getDriveVer()
        {
            string verOfResident = "";
            try
            {
                if (!fwuComPort.open(portName, baudRate, protocol))
                {
                    return verOfResident;
                }

                trySendDriveID();

                string strFWInfo;
                strFWInfo = fwuComPort.writeReadStr("VER\r");
                if (string.IsNullOrWhiteSpace(strFWInfo))
                {
                    fwuComPort.close();
                    return verOfResident;
                }

                
                char[] delimiterChars = { '\r', '\n' }; //"\r\n"
                string[] verlines = strFWInfo.Split(delimiterChars);
                for (int i = 0; i < verlines.Length; i++)
                {
                    // Text from a '<' onward is cut when it is not at position 0, so "Resident
                    // Version: 1.4.2 <x>" becomes "Resident Version: 1.4.2 " before the key
                    // lookup.
                    int ndx = verlines[i].IndexOf('<');
                    if (ndx > 0)
                    {
                        verlines[i] = verlines[i].Remove(ndx);
                    }
                }

                driveFirmweareVer = getValuebyKey(verlines, "Firmware Version");
                verOfResident = getValuebyKey(verlines, "Resident Version");
                driveFPGAVer = getValuebyKey(verlines, "FPGA Version");
            }
            catch
            {
                if (fwuComPort != null)
                {
                    fwuComPort.close();
                }
            }
            return verOfResident;
        }
        /// <summary>
        /// Returns 0 for equal, 1 when the first is newer, 2 when the second is newer and -1 for
        /// empty input or an exception. The loop starts at index 1, so the first part never counts:
        /// "0.1.7" and "2.1.7" compare as 0.
        /// </summary>
        private int compareVerStrings(string verStr1, string verStr2)
        {
            try
            {
                if (verStr1 == verStr2)
                {
                    return 0;
                }

                if (string.IsNullOrWhiteSpace(verStr1) || string.IsNullOrWhiteSpace(verStr2))
                {
                    return -1;
                }

                // Splitting on 'a' as well means "1.2a3" yields the parts 1, 2 and 3.
                char[] delimiterChars = { '.', 'a' };
                int v1, v2;
                string[] v1Strs = verStr1.Split(delimiterChars);

                string[] v2Strs = verStr2.Split(delimiterChars);

                for (int s = 1; s < v1Strs.Count(); s++)
                {
                    if (s >= v2Strs.Count())
                    {
                        return 1; //v1 bigger
                    }
                    // A part that doesn't parse as an integer in the first string makes the second
                    // newer; one in the second string makes the first newer.
                    if (!int.TryParse(v1Strs[s], out v1))
                    {
                        return 2;
                    }
                    if (!int.TryParse(v2Strs[s], out v2))
                    {
                        return 1;
                    }

                    if (v1 > v2)
                    {
                        return 1; //v1 bigger
                    }
                    if (v2 > v1)
                    {
                        return 2; //v2 bigger
                    }
                }
                // With all shared parts equal the longer second string wins: "x.2" against "1.2.1"
                // gives 2, while the reverse order hits the s >= count test and gives 1.
                if (v2Strs.Count() > v1Strs.Count())
                {
                    return 2;
                }
            }
            catch
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Uses the first line that contains the key anywhere; the key is removed and, if a ':'
        /// follows with text after it, only that text is kept, so "Resident Version: 1.4.2" gives
        /// "1.4.2" and no match gives "".
        /// </summary>
        private string getValuebyKey(string[] lines, string key)
        {
            string value = "";
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(key))
                {
                    value = lines[i].Replace(key, "");
                    var ndx = value.IndexOf(":");
                    if (ndx >= 0 && ndx + 1 < value.Length)
                    {
                        value = value.Substring(ndx + 1);
                    }
                    break;
                }
            }
            return value.Trim();
        }


        /// <summary>
        /// Scans every ERASE: line of the firmware file, strips the tag and '#' characters, keeps
        /// the text before a '-' found past position 0 and parses it as hex. For example
        /// "ERASE:00410000-004FFFFF" yields 0x410000, above 0x400000, so true. A parse failure is
        /// reported through reportError, which closes the port, and gives false.
        /// </summary>
        private bool fwRequiresResident017()
        {
            string strErase = "ERASE:";
            string[] fwFileLines;
            try
            {
                char[] delimiterChars = { '\r', '\n' }; //"\r\n"
                fwFileLines = readFile2Strs(fwFileName, delimiterChars);
                if (fwFileLines == null)
                {
                    return false;
                }

                for (int i = 0; i < fwFileLines.Length; i++)
                {
                    if (fwFileLines[i].Contains(strErase))
                    {
                        string newLine = fwFileLines[i].Replace(strErase, "");
                        newLine = newLine.Replace("#", "");
                        //parse out the end of erase
                        var ndx = newLine.IndexOf('-');
                        if (ndx > 0)
                        {
                            newLine = newLine.Substring(0, ndx);
                        }

                        Int64 erase = Convert.ToInt32(newLine, 16);
                        
                        if (erase > 0x400000)
                        {
                            return true;
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                reportError("Exception checking version compatibility " + ex.Message, fwu_MsgType.error);
                return false;
            }
            return false;
        }

        private bool fwuValid()
        {
            // Always returns true; its only effect is pinning driveID to "0" for this one model.
            if (driveModel == fwu_DriveModel.LXM28)
            {
                driveID = "0";
            }
            return true;
        }
        /// <summary>
        ////  Download logic and communication.
        /// </summary>
        private fwu_status doDownload()
        {
            // Success from this method only means the worker thread started; the download's
            // outcome is reported through callBackFunc.
            try
            {
                if (downloadThread != null)
                {
                    // Abort ends a worker still running from an earlier call before the port is
                    // reopened under it.
                    downloadThread.Abort();
                    downloadThread = null;
                }
                // Closing first makes open start from a closed port even if the resident check
                // left it open.
                fwuComPort.close();
                if (!fwuComPort.open(portName, baudRate, protocol))
                {
                    reportError("Fail to open port: " + portName, fwu_MsgType.error);
                    return fwu_status.comError;
                }

                if ((driveModel != fwu_DriveModel.LXM28) && (emberMode == fwu_mode.sw_mode))
                {
                    reportProgress("Try send ID", fwu_MsgType.log);
                    trySendDriveID();
                }

                downloadThread = new Thread(new ThreadStart(downloadInThread));
                downloadThread.Name = "FWUpdateThread";
                // The worker uses the invariant culture, so numbers formatted in its messages
                // don't follow the machine's locale.
                downloadThread.CurrentCulture = CultureInfo.InvariantCulture;
                downloadThread.Start();

            }
            catch (Exception ex)
            {
                reportError(ex.Message, fwu_MsgType.error);
                return fwu_status.exception;
            }
            return fwu_status.success;
        }

        private void myYield()
        {
            Thread.Sleep(10);
            Application.DoEvents();
            Thread.Yield();
            Application.DoEvents(); 
        }

        /// <summary>
        /// Sends a bare CR to clear the line, then the backslash-prefixed ID, and waits for a
        /// prompt. If that fails it falls back to ID 0 with no reply expected, so true comes back
        /// whenever that fallback writeRead reports success.
        /// </summary>
        private bool trySendDriveID()
        {
            //flush the buffer 
            fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.none);
            
            if (!fwuComPort.writeRead("\\"+ driveID+"\r", SimpleSerialPort.ResponseType.prompt))
            {
                reportProgress("Fail to select drive ID "+driveID, fwu_MsgType.warning);
                //if failed, try ID 0 
                fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.none);
                if (!fwuComPort.writeRead("\\0\r", SimpleSerialPort.ResponseType.none))
                {
                    reportProgress("Fail to select drive ID 0", fwu_MsgType.warning);
                    return false;
                }
            }

            return true;
        }

        private void downloadInThread()
        {
            try
            {
                // Body of the worker thread; callBackFunc is called from here, off the thread that
                // started the download.
                reportProgress("In New Thread", fwu_MsgType.log);
                Application.DoEvents();
                Thread.Sleep(200);
                Application.DoEvents();

                fwu_status stat;

                if (emberMode == fwu_mode.hw_mode)
                {
                    if (forceClose){return;}
                    reportProgress("Sending Ember ", fwu_MsgType.startFile);

                    // A failed Ember transfer ends the thread without a further report; sendEmber
                    // has already reported the error.
                    if (sendEmber() != fwu_status.success)
                        return;
                    reportProgress("Ember successfully downloaded", fwu_MsgType.ready);
                }

                reportProgress("Sending Firmware: " + fwFileName, fwu_MsgType.startFile);

                stat = downloadFWandRetry(fwFileName);
                // The port is closed after the firmware attempt whatever its result.
                fwuComPort.close();

                if (stat == fwu_status.success)
                {
                    reportProgress("Firmware successfully downloaded", fwu_MsgType.done);
                }
                else
                {
                    reportProgress("Firmware download fail", fwu_MsgType.error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions end the thread with a modal box shown from this worker thread.
                showMsgBox("Error Downloading: " + ex.Message);
            }
        }
        #region setings

        private void PlaceHolderForBaudeSetting()
        {
        }
        #endregion
        #region communication functtions
        /// <summary>
        /// Returns exception silently once forceClose is set. Otherwise it calls callBackFunc with
        /// progress -1 and then closes the port, so every reported error also ends the serial
        /// session. The error status is returned for callers to pass on.
        /// </summary>
        private fwu_status reportError(string msg, fwu_MsgType msgType = fwu_MsgType.error)
        {
            try
            {
                if (forceClose) { return fwu_status.exception; }

                if (callBackFunc != null) { callBackFunc(msgType, currentLineInFile, -1, msg); }

                if (fwuComPort != null)
                {
                    fwuComPort.close();
                }

            }
            catch
            {
                showMsgBox("Error reporting error");
            }
            return fwu_status.error;
        }

        /// <summary>
        /// Returns false when forceClose is set or callBackFunc returns false; sendEmber and
        /// downloadPacket turn that false into fwu_status.exception, which is how a callback
        /// cancels a transfer.
        /// </summary>
        private bool reportProgress (string msg = null, fwu_MsgType state = fwu_MsgType.sendingLine)
        {
            if (forceClose) 
            { 
                return false; 
            }
	        try
	        {
		        // 66 is the value for every message type other than done, ready, sendingLine and
		        // eraseLine, and the fallback for an out-of-range result.
		        float progress = 66;
		        if(state == fwu_MsgType.done)
		        {
			        progress = 100;
		        }else if (state == fwu_MsgType.ready)
		        {
			        progress = 0;

		        }else if (state == fwu_MsgType.sendingLine || state == fwu_MsgType.eraseLine)
		        {
			        if (totalLinesInFile > 0)
			        {
				        progress = currentLineInFile * 100 / totalLinesInFile;
			        }
		        }
		        if (progress < 0 || progress > 100)
		        {
			        progress = 66;
		        }
		        if (callBackFunc != null)
		        {
			        if (!callBackFunc(state, currentLineInFile, (int)progress, msg))
			        {
				        return false;
			        }
		        }
	        }
	        catch
	        {
		        showMsgBox("Error reporting progress");			
		        return false;
	        }
	       return true;
        }
        private fwu_status sendEmber()
        {
            // "A" must come back as an echo for baud-rate detection before anything else is sent.
            if (!fwuComPort.writeRead("A", SimpleSerialPort.ResponseType.echo))
            {
                reportError("Auto baud rate detection failure", fwu_MsgType.emberError);
                return fwu_status.error;
            }
            if (forceClose)
            { return fwu_status.exception; }

            // The Ember file is split on CR, LF, space and three further byte values, and each
            // remaining token is a hex byte sent on its own.
            string[] emberLines = readFile2Strs(emberFileName, new char[] { '\r', '\n', (char)0x20, (char)0xA2, (char)0x03, (char)0x02 });
            if (emberLines == null) { return fwu_status.error; }

            totalLinesInFile = emberLines.Length;
            int charToSend = 0;
            byte charRead = 0;
            System.Threading.Thread.Sleep(100);
            lastLineShown = 0;
            currentLineInFile = 0;
            while (currentLineInFile < totalLinesInFile)
            {
                if (forceClose) { return fwu_status.exception; }

                charToSend = hexStrToShort(emberLines[currentLineInFile]);
                sendCharToDrive(charToSend);
                charRead = (byte)fwuComPort.readByte();
                // Each byte's echo is read before the next is sent; a mismatch on the final token
                // is tolerated, any earlier one is reported (closing the port) and stops the
                // transfer.
                if (charToSend != charRead && currentLineInFile < (totalLinesInFile - 1))
                {
                    reportError("Ember echo error. Send: " + charToSend.ToString() + " Received: " + charRead.ToString(), fwu_MsgType.error);
                    return fwu_status.error;
                }
                // Progress goes out each time more than 300 tokens have passed since the last
                // report, e.g. at tokens 301 and 602.
                if (currentLineInFile > lastLineShown + 300)
                {
                    if (!reportProgress(null, fwu_MsgType.sendingLine))
                    { return fwu_status.exception; }
                    lastLineShown = currentLineInFile;
                }

                currentLineInFile++;
            }
            reportProgress(null, fwu_MsgType.sendingLine);
            return fwu_status.success;

        }
        /// <summary>
        /// A string that isn't valid hex leaves num at 0, so the result is 0; values above 0x7FFF
        /// wrap in the cast to short, so "FFFF" becomes -1.
        /// </summary>
        private short hexStrToShort(string hexNumbers)
        {
            int num = 0;
            Int32.TryParse(hexNumbers, NumberStyles.HexNumber, provider, out num);
            return (short)num;

        }
        /// <summary>
        /// Only the low 8 bits of btosend are written; the result is "" on success and "-1" if the
        /// write throws.
        /// </summary>
        private string sendCharToDrive(int btosend)
        {
            try
            {
                byte[] sendByte = new byte[1];
                sendByte[0] = (byte)btosend;
                fwuComPort.writeByteArray(sendByte, 1);
                return "";
            }
            catch
            {
                return "-1";
            }
        }

        /// <summary>
        /// Reads the file, then in sw_mode prepares the drive in a fixed order: leave Modbus, read
        /// versions (which sets forceProtocol), make sure the drive is disabled, raise the baud
        /// rate. Declining to disable returns exception, after switching that one model back to
        /// Modbus.
        /// </summary>
        private fwu_status downloadFWandRetry(string fileName)
        {
            //try to download the file and retry if failed.
            string[] fileLines;

            try
            {

                char[] delimiterChars = { '\r', '\n' }; //"\r\n"

                fileLines = readFile2Strs(fileName, delimiterChars);
                if (fileLines == null)
                {
                    return fwu_status.error;
                }

                totalLinesInFile = fileLines.Length;


                if (forceClose)
                {
                    return fwu_status.exception;
                }

                currentLineInFile = 0;
                lastLineShown = 0;

                if (emberMode != fwu_mode.hw_mode)
                {
                    tryExitModbus();
                    checkVersion();
                    if (!checkDisable())
                    {
                        if (driveModel == fwu_DriveModel.LXM28)
                        {
                            tryEnterModbus();
                        }                        
                        return fwu_status.exception;
                    }
                    tryHighSpeed();
                }

                //clear prompt (or anything else in the buffer) before ember
                if (!fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.prompt))
                {
                    reportProgress("Fail to clear before EMBER", fwu_MsgType.sendingLine);
                }
                if (!fwuComPort.writeRead("EMBER\r", SimpleSerialPort.ResponseType.none))
                {
                    reportProgress("Fail to send command EMBER", fwu_MsgType.sendingLine);
                }
                reportProgress("Ember command send OK ", fwu_MsgType.log);



                // forceProtocol comes from checkVersion in sw_mode; in hw_mode it keeps its
                // earlier value, false by default.
                if (forceProtocol)
                {
                    Thread.Sleep(50);
                    reportProgress("Forcing protocol to 9 ", fwu_MsgType.log);
                    SimpleSerialPort.setSerialProtocol(fwuComPort.myComPort, 9);
                    Thread.Sleep(50);
                }
                else
                {
                    reportProgress("Skipping force protocol ", fwu_MsgType.log);
                }



                fwu_status stat = fwu_status.error;
                int attempt = 0;
                // attempt++ < 2 allows attempts 1 and 2; only retryFile loops, so success, error
                // or exception ends the loop and is returned.
                while (attempt++ < maxRetrySendingFile)
                {
                    if (forceClose)
                    {
                        return fwu_status.exception;
                    }

                    if (attempt > 1)
                    {
                        reportProgress("Retry " + attempt.ToString(), fwu_MsgType.warning);
                    }


                    stat = downLoadFWonce(fileLines);
                    if (stat != fwu_status.retryFile)
                    {
                        break;
                    }
                    reportProgress("File Retry " + attempt.ToString() + fileName, fwu_MsgType.warning);
                }
                return stat;
            }
            catch
            {
                // readFile2Strs rethrows after reporting, so a missing or unreadable file ends
                // here as exception.
                return fwu_status.exception;
            }
        }

        private void tryEnterModbus()
        {
            // Acts only for the model fwuValid pins to ID 0: the modbus 2 command is sent only if
            // the password command got a prompt back, and failures are logged, not returned.
            try
            {
                if (driveModel != fwu_DriveModel.LXM28)
                {
                    return;
                }

                bool bRes = false;
                reportProgress("In Enter Modbus", fwu_MsgType.log);
                bRes = fwuComPort.writeRead("password DRIVE_PASSWORD_PLACEHOLDER\r", SimpleSerialPort.ResponseType.prompt);
                if (bRes)
                {
                    bRes = fwuComPort.writeRead("modbus 2\r", SimpleSerialPort.ResponseType.none);
                }
                if (bRes == false)
                {
                    reportProgress("Fail to Enter Modbus", fwu_MsgType.log);
                }
            }
            catch (Exception ex)
            {
                reportProgress("Error In Enter Modbus " + ex.Message, fwu_MsgType.log);
            }
        }
        /// <summary>
        /// Returns false only when the user declines to disable an enabled drive or an exception
        /// occurs; a port that fails to open returns true and the download continues.
        /// </summary>
        private bool checkDisable()
        {
            string status;
            char[] delimiterChars = { '\r', '\n' }; //"\r\n"

            try
            {

                if (!fwuComPort.open(portName, baudRate, protocol))
                {
                    return true;
                }
                status = "";
                trySendDriveID();

                // The ACTIVE reply is split into non-empty lines; with three or more the second is
                // the status, with exactly two the first, so lines A, B, C give B.
                string[] activeLines = fwuComPort.writeReadStr("ACTIVE\r").Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
                if (activeLines.Length > 2)
                {
                    status = activeLines[1];
                }
                else if (activeLines.Length == 2)
                {
                    status = activeLines[0];
                }

                if ((!string.IsNullOrWhiteSpace(status) && status.StartsWith("1")))
                {
                    // A status starting with "1" asks the user; Yes sends K and waits 20 ms before
                    // the download goes on.
                    DialogResult dialogResult = MessageBox.Show("Drive is Enabled. OK to Disable the drive?", "Firmware Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dialogResult == DialogResult.Yes)
                    {
                        status = fwuComPort.writeReadStr("K\r");
                        Thread.Sleep(20);
                    }
                    else
                    {
                        reportProgress("User abort by decline disable", fwu_MsgType.log);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                showMsgBox("Error in Check enable " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the versions again through getDriveVer; forceProtocol is true only when the
        /// resident contains 3.2.4 and the FPGA value contains NA.
        /// </summary>
        private void checkVersion()
        {
            string resVer = getDriveVer();
            if (resVer.Contains("3.2.4") && driveFPGAVer.Contains("NA"))
            {
                forceProtocol = true;
            }
            else
            {
                forceProtocol = false;
            }
            reportProgress("Checking Version. Resident:" + resVer + " FPGA:" + driveFPGAVer + " Need to force protocol:" + forceProtocol, fwu_MsgType.log);
        }

        /// <summary>
        /// Acts only for the model fwuValid pins to ID 0. After a 1 s pause it selects ID 0, and a
        /// prompt means the drive already answers ASCII commands. Otherwise it writes the second
        /// declared 8-byte frame, waits 100 ms and checks again, then tries the first frame with a
        /// 150 ms wait. The outcome is logged, not returned.
        /// </summary>
        private void tryExitModbus()
        {
            if (driveModel != fwu_DriveModel.LXM28)
            {
                return;
            }

            bool bRes = false;

            reportProgress("In Exit Modbus", fwu_MsgType.log);

            System.Threading.Thread.Sleep(1000);
            fwuComPort.writeRead("\\0\r", SimpleSerialPort.ResponseType.none);
            bRes = fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.prompt);
            if (bRes)
            {
                reportProgress("Ascii Before Cheat:", fwu_MsgType.log);
                return;
            }

            byte[] asciiCheatOld = { 0xf8, 0xc8, 0x00, 0x00, 0x00, 0x00, 0xf4, 0x73 };
            byte[] asciiCheatNew = { 0xf8, 0xc9, 0x00, 0x00, 0x00, 0x00, 0xc9, 0xb3 };

            reportProgress("Writing Cheat to Ascii", fwu_MsgType.log);

            fwuComPort.writeByteArray(asciiCheatNew, asciiCheatNew.Length);


            System.Threading.Thread.Sleep(100);
            fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.none);
            bRes = fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.prompt);
            if (bRes)
            {
                reportProgress("To Ascii status: " + bRes.ToString(), fwu_MsgType.log);
                return;
            }
            reportProgress("Writing Old Cheat to Ascii", fwu_MsgType.log);

            fwuComPort.writeByteArray(asciiCheatOld, asciiCheatOld.Length);

            System.Threading.Thread.Sleep(150);
            fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.none);
            bRes = fwuComPort.writeRead("\r", SimpleSerialPort.ResponseType.prompt);

            reportProgress("To Ascii status: " + bRes.ToString(), fwu_MsgType.log);
        }
        /// <summary>
        /// Switches to fastModeBaudrate only when it is positive; changeBaudRate's status is logged
        /// and a negative one gives false.
        /// </summary>
        private bool tryHighSpeed()
        {
            if (fastModeBaudrate > 0)
            {
                int stat = fwuComPort.changeBaudRate(fastModeBaudrate);
                reportProgress("High Speed status: " + stat.ToString(), fwu_MsgType.log);
                if (stat < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file and splits it on the given delimiters, dropping empty pieces. An
        /// empty result is reported, which closes the port, and gives null; an exception is
        /// reported the same way and then rethrown.
        /// </summary>
        private string[] readFile2Strs(string fileName, char[] delimiters)
        {
            StreamReader myFile = null;
            try
            {
                myFile = new StreamReader(fileName);
                string[] fileLines = myFile.ReadToEnd().Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                myFile.Close();
                myFile = null;
                if (fileLines.Length < 1)
                {
                    reportError("Empty file: " + fileName, fwu_MsgType.error);
                    return null;
                }
                return fileLines;
            }
            catch (Exception ex)
            {
                if (myFile != null)
                {
                    myFile.Close();
                    myFile = null;
                }
                reportError("Exception reading file: " + fileName, fwu_MsgType.error);
                throw ex;
            }
        }
        private fwu_status downLoadFWonce(string[] fileLines)
        {
            // Walks the lines from index 0. Erase lines become erase packets, data lines become
            // possibly merged records, and version lines are skipped.
            if (fileLines == null || fileLines.Length == 0)
            {
                return fwu_status.error;
            }
            string line;
            fwu_status status = fwu_status.error;
            try
            {
                currentLineInFile = 0;
                lastLineShown = 0;

                while (currentLineInFile < fileLines.Length)
                {
                    // Reset for each line, so a version line, which sends nothing, counts as
                    // success.
                    status = fwu_status.success;
                    if (forceClose)
                    {
                        return fwu_status.exception;
                    }
                    // The post-increment leaves currentLineInFile one past the line being handled,
                    // which sendDataLines and the erase index rely on.
                    line = fileLines[currentLineInFile++];

                    LineType type = getTypeOfLine(line);
                    fwu_MsgType msg = fwu_MsgType.sendingLine;
                    if (type == LineType.Erase)
                    {
                        msg = fwu_MsgType.eraseLine;
                    }
                    reportProgress("", msg);

                    switch (type)
                    {
                        case LineType.Erase:
                            eraseLineCounter++;
                            eraseLineNymber = currentLineInFile;
                            status = sendEraseLine(line);
                            break;
                        case LineType.Data:
                            status = sendDataLines(fileLines);
                            break;
                        case LineType.Version:
                            break;
                        default:
                            showMsgBox("Error in line type at line " + currentLineInFile.ToString());
                            break;
                    }

                    //virgin flash retries
                    if (status != fwu_status.success && eraseLineCounter > 2 && tryResetAndContinue == true)
                    {
                        tryResetAndContinue = false; //just once
                        status = restartAndRetry(fileLines);
                    }

                    // Relies on the numeric order of fwu_status: values below success end the
                    // file attempt with that status. retryFile is returned without an error
                    // report, which would close the port, so downloadFWandRetry can restart it.
                    if (status < fwu_status.success)
                    {
                        string errStr = "Error sending line. type:" + type.ToString() + " Number: " + currentLineInFile.ToString();
                        if (status != fwu_status.retryFile) reportError(errStr, fwu_MsgType.error);
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                reportError(ex.Message, fwu_MsgType.error);
                return fwu_status.exception;
            }
            return fwu_status.success;
        }

        private bool reportRetry(string line)
        {
            int length = 20;
            // Shows up to 20 characters; a line of 20 or fewer is cut by one, so a 15-character
            // line shows 14.
            if (line.Length <= length)
            {
                length = line.Length - 1;
            }
            string data = line.Substring(0, length);
            string dataprint = "Restart and Retry. Line Number: " + currentLineInFile.ToString() + " Data: " + data;
            reportProgress(dataprint, fwu_MsgType.warning);
            return true;
        }

        /// <summary>
        /// Reports the line at currentLineInFile, reopens the port, restarts the drive with an end
        /// record, waits for it and re-sends EMBER. It then rewinds currentLineInFile to
        /// eraseLineNymber; downloadPacket sees the rewind and resets lastLineShown.
        /// </summary>
        private fwu_status restartAndRetry(string[] fileLines)
        {
            try
            {
                reportRetry(fileLines[currentLineInFile]);

                if (!resetComPort())
                {
                    return fwu_status.error;
                }

                if (!fwuComPort.open(portName, baudRate, protocol))
                {
                    reportError("Fail to open port: " + portName, fwu_MsgType.error);
                }
                if (!restartAndWait(true))
                {
                    reportError("Fail to restart the drive: ", fwu_MsgType.error);
                    return fwu_status.error;
                }

                // Resumes after the last erase line; that erase line itself isn't sent again.
                currentLineInFile = eraseLineNymber;
            }
            catch
            {
                showMsgBox("Error in restart retry");

                return fwu_status.exception;
            }

            return fwu_status.success;
        }

        private bool resetComPort()
        {
            // Closes the port, pumps pending window messages and waits about 300 ms in all before
            // reopening with the stored settings.
            Thread.Sleep(100);
            fwuComPort.close();
            Application.DoEvents();
            Thread.Sleep(200);
            if (!fwuComPort.open(portName, baudRate, protocol))
            {
                reportError("Fail to open port: " + portName, fwu_MsgType.error);
                return false;
            }
            return true;
        }

        private bool restartAndWait(bool sendEmberCmd)
        {
            // ":00000001FF" is the Intel HEX end-of-file record; it goes out as a normal data
            // packet.
            string strLine = ":00000001FF";
            convertSend(strLine);

            // The test is retries-- < 0, so it passes for 2, 1 and 0 and fails at -1; up to four
            // polls 5 s apart, about 20 s, before giving up.
            int retries = 2;
            string strRes = "";
            while (strRes.Length < 1)
            {
                reportProgress("Waiting for drive restart " + retries.ToString(), fwu_MsgType.warning);
                Thread.Sleep(5000);
                if (trySendDriveID())
                {
                    break;
                }
                if (retries-- < 0)
                {
                    return false;
                }
            }


            if (sendEmberCmd)
            {
                if (!fwuComPort.writeRead("EMBER\r", SimpleSerialPort.ResponseType.none))
                {
                    reportError("Fail to send command EMBER", fwu_MsgType.error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts from fileLines[currentLineInFile - 1], the line downLoadFWonce just took, and
        /// merges following lines while tryMergeLines agrees. Each merge advances currentLineInFile
        /// so the outer loop skips that line. The loop stops one short of the end, so the file's
        /// last line is never merged in.
        /// </summary>
        private fwu_status sendDataLines(string[] fileLines)
        {
            try
            {
                if (currentLineInFile < 1)
                {
                    return fwu_status.error;
                }
                if (currentLineInFile > fileLines.Length)
                {
                    return fwu_status.error;
                }


                string line2Send = fileLines[currentLineInFile - 1];
                string nextLine;
                while ((currentLineInFile + 1) < fileLines.Length)
                {
                    nextLine = fileLines[currentLineInFile];

                    if (!tryMergeLines(ref line2Send, ref nextLine))
                    {
                        break;// wont merge
                    }
                    currentLineInFile++;
                }

                return convertSend(line2Send);
            }
            catch
            {
                return fwu_status.error;
            }
        }

        /// <summary>
        /// Converts the record into one entry per byte, sends it through downloadPacket, then calls
        /// readExisting and drops what it returns.
        /// </summary>
        private fwu_status convertSend(string line2Send)
        {
            fwu_status status;

            int len = 0;
            short[] data = new short[PKT_SIZE_MAX];
            convertOneLine(line2Send, data, ref len);
            status = downloadPacket(data, len);
            fwuComPort.readExisting();

            return status;
        }
        /**********************************************************************;
        * Function Name: EMBR_CONVERT_LINE                                     ;
        * Function Description: Converts line from Intel to Binary form        ;
        *                                                                      ;
        *  Inputs:                                                               ;
        *  char ember_data  : Intel format Compressed data string.                  ;
        *
        * Output:                                                               ;
        *  packet[MAX_LINE_SIZE]: data in Binary form;
        *  len : No. of data bytes in packet[];                      ;
        *                                                                      ;
        *  Returns           :                                                 ;
        *      EMBER_LINE_CONVERT_ERROR  -- Error                              ;
        *      EMBER_LINE_CONVERT_OK     -- Success                            ;
        **********************************************************************/
        short convertOneLine(string ember_data, short[] data, ref int len)
        {
            int itr;
            int checksum = 0;
            int i = 0;

            // Entry 0 keeps the start character as is; then come count, address high, address low
            // and record type, each from two hex digits, then count data bytes and the checksum.
            data[i] = (short)ember_data[0];
            i++;

            itr = hexStrToShort(ember_data.Substring(1, 2));

            if (itr == 0xa5ba)
            {
                len = 2;
                return (0);
            }
            data[i] = (short)itr;
            checksum += (data[i++]);
            data[i] = hexStrToShort(ember_data.Substring(3, 2));	/* get MSB address */
            checksum += (data[i++]);
            data[i] = hexStrToShort(ember_data.Substring(5, 2));	/* get LSB address */
            checksum += (data[i++]);
            data[i] = hexStrToShort(ember_data.Substring(7, 2));		/* get Record Type */
            checksum += (data[i++]);
            // len is count + 4, leaving out the start character and checksum, which SendPacket
            // adds back with len + 2.
            len = itr + 4;
            if (itr > PKT_SIZE_MAX)
            {
                return (-4);
            }

            len = itr + 4;

            // Data digits start at index 9, after colon, count, four address digits and type; with
            // count 2 the checksum is at 2 * 2 + 9 = 13.
            int checksumPos = itr * 2 + 9;
            for (int j = 9; j < checksumPos; j += 2)		//copy data 
            {
                data[i] = hexStrToShort(ember_data.Substring(j, 2));
                checksum += (data[i++]);

            }
            data[i] = hexStrToShort(ember_data.Substring(checksumPos, 2));	/* get check sum */
            // Two's complement of the low byte of the sum: ":02001000ABCD76" sums
            // 0x02+0x00+0x10+0x00+0xAB+0xCD = 0x18A, low byte 0x8A, and 0x100 - 0x8A = 0x76.
            checksum = (0xff - (checksum & 0xff) + 1) & 0xff;
            if (data[i] != checksum)
            {
                if (itr > 0)/* ignore last line with length 0 */
                {
                    return (-5);
                }
            }
            return (0);

        }

        /// <summary>
        /// Merges only with mergeLines. Counts must add to at most 0xfa, the second line must have
        /// at least 9 data bytes, both must share a type, and the second address must be the first
        /// plus half its count, so a 0x10-byte record at 0x0100 joins one at 0x0108.
        /// </summary>
        private bool tryMergeLines(ref string line2Send, ref string line2Append)
        {



            int length1;
            int length2;
            if (optLevel != fwu_optiLevel.mergeLines)
            {
                return false;
            }
            try
            {

                int offsetLine1 = hexStrToShort(line2Send.Substring(1, 2));
                int addressLine1 = hexStrToShort(line2Send.Substring(3, 4));
                int typeLine1 = hexStrToShort(line2Send.Substring(7, 2));

                int offsetLine2 = hexStrToShort(line2Append.Substring(1, 2));
                int addressLine2 = hexStrToShort(line2Append.Substring(3, 4));
                int typeLine2 = hexStrToShort(line2Append.Substring(7, 2));

                if (offsetLine1 + offsetLine2 > 0xfa || offsetLine2 < 0x09 || typeLine1 != typeLine2 || (addressLine2 != (addressLine1 + (offsetLine1 / 2))))
                {
                    return false;
                }


                length1 = line2Send.Length;
                length2 = line2Append.Length;

                // The result is the first record without its checksum plus the second's data after
                // its 9-character header, with the second's checksum also dropped.
                string mergedLine = line2Send.Substring(0, length1 - 2); //remove CRC
                mergedLine += line2Append.Substring(9); // remove header and append
                mergedLine = mergedLine.Substring(0, (mergedLine.Length - 2));  //remove CRC

                int offset = offsetLine1 + offsetLine2;
                string strOffset = offset.ToString("X2");
                // The count at index 1-2 becomes the sum, e.g. 0x10 + 0x10 gives "20", then a
                // fresh checksum is appended; line2Append is emptied once it has been used.
                mergedLine = mergedLine[0] + strOffset + mergedLine.Substring(3);
                mergedLine += getCheckSumStr(mergedLine);

                line2Send = mergedLine;
                line2Append = "";
            }
            catch
            {
                return false;
            }
            return true;

        }
        private string getCheckSumStr(string ln)
        {
            return calculateCheckSum(ln).ToString("X2");
        }
        /// <summary>
        /// Adds each two-digit hex pair after the start character and returns the two's complement
        /// of the low byte, the rule convertOneLine checks; it expects the line without its
        /// checksum, as tryMergeLines passes it.
        /// </summary>
        private int calculateCheckSum(string line2Send)
        {
            int len = line2Send.Length;
            int checkSum = 0;

            for (int i = 1; i < len - 1; i += 2)
            {
                checkSum += hexStrToShort(line2Send.Substring(i, 2));
            }

            checkSum = (0xff - (checkSum & 0xff) + 1) & 0xff;

            return checkSum;
        }

        /**********************************************************************/
        /* Function Name: LINE_TYPE_OF_DATA                                   */
        /*  Inputs        :                                                   */
        /*  char *type :  Ptr to the data string                              */
        /* Output        :                                                   */
        /*  Returns  :                                                        */
        /*      LINE_ERROR                                                    */
        /*      EMBER_DATA_LINE                                               */
        /*      EMBER_VERSION_LINE                                            */
        /*      EMBER_ERASE_LINE                                              */
        /*                                                                    */
        /**********************************************************************/
        LineType getTypeOfLine(string type)
        {
            // ERASE: anywhere in a line wins over a leading colon; anything else counts as a
            // version line, which downLoadFWonce skips.
            if (type.Contains("ERASE:"))
            {
                return LineType.Erase;
            }
            else if ((type.StartsWith(":")))/* first character shud be a : */
            {
                return LineType.Data;
            }
            return LineType.Version;
        }
        /**********************************************************************/
        /* Function Name: EMBR_ERASE_DATA                                     */
        /*  Inputs        :                                                   */
        /*  char *str: Pointer to the input string.                           */
        /*                                                                    */
        /* Description: Checks if the input string is in the Erase line       */
        /*              format and also sends data & gets reply from drive    */
        /*  Returns  :                                                        */
        /*      EMBER_DATA_ERROR                                              */
        /*      EMBER_DATA_OK                                                 */
        /*                                                                    */
        /**********************************************************************/
        fwu_status sendEraseLine(string strLine)
        {
            int len = 0;
            short[] data = new short[PKT_SIZE_MAX];
            int status = -1;

            // A malformed erase line is reported, which closes the port, and returned as error
            // before anything is sent.
            status = prepareErasePacket(strLine, data, ref len);
            if (status < 0)
            {
                reportError("Error prepare Erase Line", fwu_MsgType.error);
                return fwu_status.error;
            }


            return sendLineGetResponse(data, LineType.Erase, len);

        }


        /**********************************************************************/
        /* Function Name: EMBER_CONVERT_ERASE                                 */
        /*                                                                    */
        /* Description: Checks if the input string is in the Erase line       */
        /*              format and also converts it to binary form.           */
        /*                                                                    */
        /* Inputs:                                                            */
        /*   str  : Pointer to the input Erase data string.                   */
        /*                                                                    */
        /* Outputs:                                                           */
        /*   packet :  Pointer to the output in Binary form                    */
        /*   Size         :  Ptr to the length of the binary output( 10 ).     */
        /*  Returns         :                                                 */
        /*                      EMBER_LINE_CONVERT_OK                           */
        /*                      -4(EMBER_LINE_CONVERT_ERROR)                   */
        /**********************************************************************/
        public short prepareErasePacket(string ember_data, short[] data, ref int len)
        {
            int itr;
            int checksum = 0;

            // Each hex pair is copied into "0x??" and parsed with Convert.ToInt32 base 16, which
            // throws on bad digits; nothing here catches that.
            char[] str = new char[] { '0', 'x', '0', '0' };
            int i = 0; //packet index

            // Entries 0 and 1 are the line's first two characters unchanged; the start address is
            // read from positions 9-16 and the end address from 20-27, so the line needs at least
            // 31 characters.
            data[i] = (short)ember_data[0];
            i++;
            data[i] = (short)ember_data[1];
            i++;

            string temp = "";
            /* get start address    */
            for (int l = 0; l < 4; l++)
            {
                str[2] = ember_data[9 + (2 * l)];
                str[3] = ember_data[10 + (2 * l)];
                temp = new string(str);
                itr = Convert.ToInt32(temp, 16);
                data[i] = (short)itr; i++;
                checksum += itr;
            }

            /* get end address   */
            for (int l = 0; l < 4; l++)
            {
                str[2] = ember_data[20 + (2 * l)];
                str[3] = ember_data[21 + (2 * l)];
                temp = new string(str);
                itr = Convert.ToInt32(temp, 16);
                data[i] = (short)itr; i++;
                checksum += itr;
            }

            /* get check sum */
            str[2] = ember_data[29];
            str[3] = ember_data[30];
            temp = new string(str);
            data[i] = (short)Convert.ToInt32(temp, 16);
            // The checksum covers only the eight address bytes, not the two leading characters; a
            // mismatch returns -7.
            checksum = (0xff - (checksum & 0xff) + 1) & 0xff;
            if (data[i] != checksum)
            {
                return -7;
            }
            // len 9 plus the two SendPacket adds covers the 11 entries written: 2 characters, 8
            // address bytes and the checksum.
            len = 9;

            return 0;
        }

        private fwu_status sendVersionLine(string strLine)
        {
            int len = 0;
            short[] data = new short[PKT_SIZE_MAX];

            // prepareVersionPacket sets len to 0, so SendPacket sends only the line's first two
            // characters.
            int status = prepareVersionPacket(strLine, data, ref len);

            if (status < 0)
            {
                reportError("Error prepare Version Line", fwu_MsgType.error);
                return fwu_status.error;
            }


            return sendLineGetResponse(data, LineType.Version, len);
        }
        /// <summary>
        /// Sends the packet and waits for the reply for this line type. A positive reply is
        /// success, one below -99 asks for the whole file again, and anything else, zero included,
        /// goes to tryReSendingPackets.
        /// </summary>
        internal fwu_status sendLineGetResponse(short[] data, LineType lineType, int len)
        {
            int drvRes = 0;


            SendPacket(data, len);
            drvRes = fwuComPort.waitForDriveResponse((SimpleSerialPort.LineType)lineType);
            if (drvRes > 0)
            {
                return fwu_status.success;
            }
            else if (drvRes < -99)
            {
                reportProgress("File retry requested by drive", fwu_MsgType.log);
                return fwu_status.retryFile;
            }
            else
            {
                return tryReSendingPackets(data, lineType, len);
            }
        }
        /////////////
        private fwu_status tryReSendingPackets(short[] data, LineType type, int len)
        {
            fwu_status stat;
            int attempt = 0;
            while (attempt++ < maxRetrySendingLine)
            {
                reportProgress("Line Retry " + attempt.ToString(), fwu_MsgType.sendingLine);
                stat = reSendingPacket(data, type, len);
                if (stat != fwu_status.retryLine)
                {
                    return stat;
                }
            }
            return fwu_status.error;

        }

        internal fwu_status reSendingPacket(short[] data, LineType lineType, int len)
        {
            int drvRes = 0;

            SendPacket(data, len);
            drvRes = fwuComPort.waitForDriveResponse((SimpleSerialPort.LineType)lineType);
            if (drvRes > 0)
            {
                return fwu_status.success;
            }
            else if (drvRes < -99)
            {
                return fwu_status.retryLine;
            }
            return fwu_status.retryLine;

        }

        /// <summary>
        /// Writes len + 2 entries, the two being the start character and checksum that len leaves
        /// out. An entry equal to '#' (0x23) goes out as 0x23 0x31 and one equal to '\' (0x5C) as
        /// 0x23 0x32, so bytesSentCount counts the bytes actually written, not the entries.
        /// </summary>
        private void SendPacket(short[] data, int len)
        {
            int i = 0;

            int bytesSentCount = 0;
            len += 2; //add reminder and checksum bytes
            // following loop adds special char header for special bytes
            List<byte> sendBuffer = new List<byte>();
            while (len-- > 0)
            {

                if (data[i] == '#')
                {
                    sendBuffer.Add(0x23);
                    sendBuffer.Add(0x31);
                    bytesSentCount++; bytesSentCount++;
                }
                else if (data[i] == '\\')
                {
                    sendBuffer.Add(0x23);
                    sendBuffer.Add(0x32);
                    bytesSentCount++; bytesSentCount++;
                }
                else
                {
                    sendBuffer.Add((byte)data[i]);
                    bytesSentCount++;
                }
                i++;
            }
            fwuComPort.writeByteArray(sendBuffer.ToArray(), bytesSentCount);

        }


        private short prepareVersionPacket(string ember_data, short[] data, ref int len)
        {
            //get version copies the file character by charcater. no more actions
            int i =  0;
            data[i] = (short)ember_data[0];
            i++;
            data[i] = (short)ember_data[1];

            len = 0;
            return (0);
        }
        private fwu_status downloadPacket(short[] data, int len)
        {
            // Goes back to 0 when currentLineInFile has moved back, as after restartAndRetry, so
            // reports come again right away rather than only once the old mark is passed.
            if (currentLineInFile < lastLineShown)
            {
                lastLineShown = 0;

            }
            // Progress goes out each time more than 20 lines have passed since the last report.
            if (currentLineInFile > lastLineShown + 20)
            {
                if (!reportProgress(null, fwu_MsgType.sendingLine))
                { return fwu_status.exception; }
                lastLineShown = currentLineInFile;
            }
            return sendLineGetResponse(data, LineType.Data, len);
        }
        #endregion comm functions
        private void showMsgBox(string msg)
        {
            // Modal on the calling thread, so when the worker calls it the download waits until
            // the box is dismissed.
            MessageBox.Show(msg,
                    "Download Firmware Error",
                    MessageBoxButtons.OK);
        }
    }
}
