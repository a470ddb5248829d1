/*
 * Defines the shared types for the firmware update code: enums for mode, log and optimization
 * levels, result status, message kinds, drive model and line kind, plus the callback delegate
 * signature.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics; // For debug

namespace FirmwareUpdate
{
    // ************************************************************************
    // Parameters
    // ************************************************************************
    public enum fwu_mode
    {
        hw_mode,
        sw_mode,
    };

    /// <summary>
    /// Values run from none = 0 up to logLine = 4 in declared order.
    /// </summary>
    public enum fwu_logLevel
    {
        none =0,
        erorr,
        progressPrecent,
        logSection,
        logLine,
    };

    public enum fwu_optiLevel
    {
        none=0,
        mergeLines,
    };
    /// <summary>
    /// Since exception is 0, an unassigned fwu_status defaults to exception, not success.
    /// </summary>
    public enum fwu_status
    {
        exception = 0,
        comError, 
        error,
        retryFile,
        retryLine,
        success,
    };

    /// <summary>
    /// emberError is 0, so the default value of this enum is emberError.
    /// </summary>
    public enum fwu_MsgType
	{
        emberError = 0,
		error,
		warning,
		ready,
        startFile,// start sending firmware file; 
        sendingLine,
        eraseLine,
        retryLine,
        log,
        summaryReport,
        done,// finished sending firmware; 
	};

    public enum fwu_DriveModel
    {
        CDHD = 0,
        LXM28
    };

    // ************************************************************************
    // delegate fwuCallBackDelegate
    //       To pass info to UI callback        
    // ************************************************************************
    public delegate bool fwuCallBackDelegate(fwu_MsgType state, int line, int percent, string msg);
    

    /// <summary>
    /// All three numeric values are set explicitly, so reordering the members keeps their numbers.
    /// </summary>
    internal enum LineType { 
       Erase = 0,
       Version = 1,
       Data = 2
    };

}
