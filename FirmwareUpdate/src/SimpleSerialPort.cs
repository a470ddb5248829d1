/*
 * Wraps a System.IO.Ports.SerialPort for a text command line on a drive that ends each reply with
 * the "->" prompt. open stores the port name, baud rate and protocol code so that getDriveResponse
 * can reopen the port later on its own. The write and read helpers all share the single myComPort
 * instance. Most of them catch every exception and return an empty string, false or a negative
 * code instead of throwing. changeBaudRate sends a BAUDRATE command, reopens the port at the new
 * rate and checks for the prompt, falling back to the old rate if the prompt never comes.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace FirmwareUpdate
{
    public class SimpleSerialPort
    {
        public SerialPort myComPort = new SerialPort();
        /// <summary>
        /// Marks the end of a drive reply: getDriveResponse reads until it appears, and writeRead
        /// with ResponseType.prompt tests for it.
        /// </summary>
        string prompt = "->";
        int writeTimeOut = 100; //8bit*6=48, /9600=5.2ms, +margin
        int readTimeOut = 500; //100ms is required for 115200bps
        int readTimeOut4Erase = 1500;//maximum erase timeout for ST flash chip is 800ms
        /// <summary>
        /// Filled only by writeRead; the two-argument writeReadStr returns it.
        /// </summary>
        string lastDriveResponse = "";
        string ComPortName;//example "COM7"
        int baudRate;
        int protocol;
        public SimpleSerialPort(){}
        public void close()
        {
            try
            {
                if (myComPort != null)
                    myComPort.Close();
            }
            catch { }
        }

        /// <summary>
        /// Stores the three settings before anything can fail, so a later getDriveResponse retries
        /// with them even if this open returned false. Any exception gives false.
        /// </summary>
        public bool open(string _ComPortName, int _baudRate, int _protocol)
        {
            ComPortName = _ComPortName;
            baudRate = _baudRate;
            protocol = _protocol;
            try
            {
                // The port is closed first because SerialPort rejects a PortName change while it
                // is open.
                if (myComPort != null)
                    myComPort.Close();
                myComPort.PortName = ComPortName;
                myComPort.BaudRate = baudRate;
                myComPort.WriteTimeout = writeTimeOut;
                myComPort.ReadTimeout = readTimeOut;
                myComPort.Encoding = Encoding.GetEncoding(28591);
                setSerialProtocol(myComPort, protocol);
                myComPort.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// DataBits is always 8. Codes 6 to 9 pick parity and stop bits, and any other code gets
        /// the same None/One setting as 9.
        /// </summary>
        public static void setSerialProtocol(SerialPort serCom, int protocolFlags)
        {
        serCom.DataBits = 8;

        switch (protocolFlags)
        {
                        case 6://xxx_X_2_No
                            serCom.Parity = Parity.None;
                            serCom.StopBits = StopBits.Two;
                            break;
                        case 7://xxx_E_1_No
                            serCom.Parity = Parity.Even;
                            serCom.StopBits = StopBits.One;
                            break;
                        case 8://xxx_O_1_No
                            serCom.Parity = Parity.Odd;
                            serCom.StopBits = StopBits.One;
                            break;
                        case 9://xxx_N_1_No
                            serCom.Parity = Parity.None;
                            serCom.StopBits = StopBits.One;
                            break;
                        default:
                            serCom.Parity = Parity.None;
                            serCom.StopBits = StopBits.One;
                            break;
                            }
        }
        /// <summary>
        /// Opens the port if it is closed and closes it again at the end only in that case, so a
        /// port the caller opened stays open. Any bytes left waiting are dropped before sending.
        /// Returns everything received up to and including the prompt, or the partial text if a
        /// read times out after readTimeOut.
        /// </summary>
        public string getDriveResponse(string msg)
        {
            bool flagPortOpenedNow = false;
            string ret = "";
            try
            {
                if (string.IsNullOrWhiteSpace(this.ComPortName))
                    return ret;
                if (!myComPort.IsOpen)
                {
                    open(ComPortName, baudRate, protocol);
                    flagPortOpenedNow = true;
                }
                if (!myComPort.IsOpen)
                    return ret;
                this.readExisting();//clean buffer
                if (!write(msg))
                {
                    // A failed write closes the port even when the caller had opened it.
                    myComPort.Close();
                    return ret;
                }
                while (!ret.Contains(prompt))
                {
                    try
                    {
                        // Reads one byte at a time, so the prompt check runs after every character
                        // and reading stops right after it arrives.
                        ret += (char)myComPort.ReadByte();
                    }
                    catch 
                    {
                        break;
                    }
                }
            }
            catch
            {
                MessageBox.Show("Comport write Failed:" + msg, "Error");

            }
            if (flagPortOpenedNow)
                myComPort.Close();
            return ret;
        }
        /// <summary>
        /// Example: "cmd\r\n" is trimmed to "cmd", which does not end in a line break, so "\r" is
        /// added and "cmd\r" is sent. Null, empty or whitespace-only input sends nothing and
        /// returns false.
        /// </summary>
        public bool write(string msg)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(msg))
                    return false;
                msg = msg.Trim();
                if ((!msg.EndsWith("\n")) && (!msg.EndsWith("\r")))
                    msg += "\r";
                if (myComPort == null) return false;
                if (!myComPort.IsOpen) return false;
                myComPort.Write(msg);
                if (!myComPort.IsOpen) return false;
            }
            catch
            {
                return false;
            }
            return true;
        }
        //read all available letters
        public string writeReadStr(string msg)
        {
            string s = "";
            try
            {
                if (myComPort == null) return s;
                if (!myComPort.IsOpen) return s;
                myComPort.Write(msg);
                System.Threading.Thread.Sleep(200);
                s = myComPort.ReadExisting();
            }
            catch
            {
                return s;
            }
            return s;
        }

        internal string readExisting()
        {
            try
            {
                if (myComPort == null) return "";
                if (!myComPort.IsOpen) return "";
                return myComPort.ReadExisting();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends the first count bytes of msg; any exception is swallowed, so the caller gets no
        /// sign of failure.
        /// </summary>
        public void writeByteArray(byte[] msg, int count)
        {
            try
            {
                myComPort.Write(msg, 0, count);
            }
            catch { }
        }
        /// <summary>
        /// Returns the byte value 0 to 255, -4 on a read timeout, or -1 for any other exception.
        /// </summary>
        internal int readByte()
        {
            int val = -1;
            try
            {
                val = myComPort.ReadByte();
            }
            catch (TimeoutException)
            {
                return -4;//occurs when no incoming data received
            }
            catch { return val; }
            return val;
        }

        internal enum LineType { line = 1, prompt = 2, erasingFlash = 0 };
        /// <summary>
        /// Checks are ordered, so "ON" is matched before the general "O" rule. Example: "xO"
        /// contains "O" at index 1, and 1 &lt;= 2-2, so it returns -20. A single character always
        /// gives 0. The length limit of 120 is reached only if no marker matched first. linetype is
        /// not read here.
        /// </summary>
        private int parseResult(string str, LineType linetype)
        {
            if (String.IsNullOrWhiteSpace(str))
                return 0;
            if (str.Length == 1)
                return 0;
            if (str.Contains("ka")) //successful
                return 1;
            if (str.Contains("ON"))
                return -10;
            if ((str.Contains("O")) && (str.IndexOf("O") <= (str.Length - 2)))
                return -20;// digital step
            if ((str.Contains("f")) || (str.Contains("F")))
                return -100;//nem nyugtázott ismeretlen parancs, decoding failed
            if (str.Contains("."))//minden rendben visszajelzés, query command (pl. version)
                return 0;
            if (str.Length > 120)
                return -3;
            return 0; //continoue  reading
        }
        /// <summary>
        /// Reads byte by byte and parses the whole text after each one, until parseResult gives a
        /// nonzero code. For erasingFlash, ReadTimeout is raised to readTimeOut4Erase and put back
        /// on both the normal and the exception path. Any exception, including a timeout, returns
        /// -1.
        /// </summary>
        internal int waitForDriveResponse(LineType linetype)
        {
            string str = "";
            int ret = 0;
            int prev_ms = -1;//readtimeout not set
            try
            {
                if (linetype == LineType.erasingFlash)
                {
                    prev_ms = myComPort.ReadTimeout;
                    myComPort.ReadTimeout = readTimeOut4Erase;
                }
                while (ret == 0)
                {
                    char c = (char)myComPort.ReadByte();
                    str += c;
                    ret = parseResult(str, linetype);
                }
            }
            catch
            {
                if (prev_ms > 0)
                    myComPort.ReadTimeout = prev_ms;
                return -1;

            }
            if (prev_ms > 0)
                myComPort.ReadTimeout = prev_ms;
            return ret;
        }

        public enum ResponseType { none, prompt, echo,fullString};
        /// <summary>
        /// Sends nothing; it returns the text stored by the most recent writeRead call.
        /// </summary>
        public string writeReadStr(string msg,ResponseType resType = ResponseType.fullString)
        {
            return lastDriveResponse;
        }
        /// <summary>
        /// After writing, waits 150 ms and keeps all pending input in lastDriveResponse. The result
        /// depends on resType: prompt tests for "-&gt;", echo needs the reply to equal msg exactly,
        /// and none or fullString return true once the write succeeds.
        /// </summary>
        public bool writeRead(string msg, ResponseType resType = ResponseType.none)
        {
            try
            {
                if (myComPort == null) return false;
                if (!myComPort.IsOpen) return false;
                myComPort.Write(msg);
                if (!myComPort.IsOpen) return false;

                System.Threading.Thread.Sleep(150);
                lastDriveResponse = myComPort.ReadExisting();
                if (resType == ResponseType.fullString) return true;
                if (resType == ResponseType.prompt) return (lastDriveResponse.Contains(prompt));
                if (resType == ResponseType.echo) return lastDriveResponse == msg;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Return codes: -1 means not open or a failure; 0 means the rate was already set; 1 to 3
        /// give the attempt on which the new rate answered with a prompt; 10 to 12 mean the port
        /// was reset to the old rate, which then answered.
        /// </summary>
        internal int changeBaudRate(int newBaudRate)
        {
            try
            {
                if (myComPort == null) return -1;
                if (!myComPort.IsOpen) return -1;
                if (myComPort.BaudRate == newBaudRate) return 0;
                int oldBaudRate = myComPort.BaudRate;
                writeRead("BAUDRATE " + newBaudRate.ToString() + "\r");
                // Gives the drive time to switch rates before the host port is reopened at the new
                // speed.
                System.Threading.Thread.Sleep(250);//for safety or controller type difference!
                myComPort.Close();
                myComPort.BaudRate = newBaudRate;
                myComPort.Open();
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 1;
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 2;
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 3;
                //maybe fail due to terminal protocol, redo
                myComPort.Close();
                myComPort.BaudRate = oldBaudRate;
                myComPort.Open();
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 10;
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 11;
                if (writeRead("\r", SimpleSerialPort.ResponseType.prompt)) return 12;
                //still fail
            }
            catch
            {
                // Shown only when an exception is thrown. If all six prompt checks simply fail,
                // the method returns -1 with no message and the port stays open at the old rate.
                MessageBox.Show("Fail to set high speed");
                return -1;
            }
            //unknown state...
            return -1;
        }
    }
}
