using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using DriveStandIn;
using FirmwareUpdate;
using FirmwareUpdateApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdate.Tests
{
    // A serial line (socat pair: the program's end COM2, the drive's end DRIVE) in a scratch
    // folder, with the drive stand-in on its far end.
    public sealed class Line : IDisposable
    {
        public readonly string Dir;
        public readonly Drive Drive = new Drive();
        readonly Process socat;
        bool started;

        public Line()
        {
            Dir = Scratch();
            // socat links two raw ptys as `COM2` and `DRIVE` in the scratch folder; ignoreeof
            // keeps each side open when the other end closes and reopens.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM2,ignoreeof pty,raw,echo=0,link=DRIVE,ignoreeof")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false
            });
            // Waits up to 100 × 50 ms, five seconds, for both links to appear; it does not fail if
            // they never do.
            for (int i = 0; i < 100 && !(System.IO.File.Exists(Port) && System.IO.File.Exists(Path.Combine(Dir, "DRIVE"))); i++)
            {
                Thread.Sleep(50);
            }
        }

        public static string Scratch()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fwu" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Port { get { return Path.Combine(Dir, "COM2"); } }

        public string File(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public Line Start()
        {
            Drive.Start(Path.Combine(Dir, "DRIVE"));
            started = true;
            return this;
        }

        public void Dispose()
        {
            if (started)
            {
                Drive.Stop();
            }
            socat.Kill();
            socat.WaitForExit();
        }
    }

    // Firmware and Ember files as the drive's tools write them.
    public static class Hex
    {
        public static int Checksum(IEnumerable<int> bytes)
        {
            // Two's complement of the low byte of the sum. For the end record, bytes 00 00 00 01
            // sum to 1, giving FF, so `Record(0, 1)` yields ":00000001FF", the line `Firmware`
            // ends with.
            return (0x100 - (bytes.Sum() & 0xff)) & 0xff;
        }

        public static string Record(int address, int type, params int[] data)
        {
            // Intel HEX layout: byte count, address high byte, address low byte, record type,
            // data, then the checksum over all of those.
            var bytes = new List<int> { data.Length, address >> 8, address & 0xff, type };
            bytes.AddRange(data);
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + Checksum(bytes).ToString("X2");
        }

        public static string Erase(long start, long end)
        {
            // `BitConverter` gives the bytes low byte first on the usual little-endian host;
            // `Reverse` makes them high byte first. For `Erase(0x1000, 0x1FFF)`: 00 00 10 00 00 00
            // 1F FF sums to 0x12E, so the checksum is 0xD2 and the text is
            // "#ERASE:0x00001000-0x00001FFF,D2".
            var bytes = BitConverter.GetBytes((uint)start).Reverse().Concat(BitConverter.GetBytes((uint)end).Reverse()).Select(b => (int)b);
            return string.Format("#ERASE:0x{0:X8}-0x{1:X8},{2:X2}", start, end, Checksum(bytes));
        }

        // The word at a flash address, as the test files write it.
        public static int Word(long address)
        {
            // Masked to 16 bits, so every address gets a fixed word that `Check.Holds` can compute
            // again without keeping the file.
            return (int)((address * 0x9E37 + 0x23) & 0xffff);
        }

        // Contiguous records of eight (or the given count of) words each from the address on.
        public static IEnumerable<string> Data(int address, int records, int words = 8)
        {
            for (int r = 0; r < records; r++)
            {
                // The record address is a word address, so record r starts r × words after the
                // first. Each word is written as two bytes, high byte first, so the default gives
                // 16 data bytes per record.
                int at = address + r * words;
                yield return Record(at, 0, Enumerable.Range(at, words).SelectMany(a => new[] { Word(a) >> 8, Word(a) & 0xff }).ToArray());
            }
        }

        public static string Firmware(string version, params IEnumerable<string>[] parts)
        {
            // The version header comes first, then the parts in the order given, then the end
            // record; lines are joined with CRLF and the file also ends with CRLF.
            var lines = new List<string> { "# Version: " + version };
            foreach (var part in parts)
            {
                lines.AddRange(part);
            }
            lines.Add(":00000001FF");
            return string.Join("\r\n", lines) + "\r\n";
        }

        public static string Small(string version = "1.5.3")
        {
            // Erases 0x1000–0x1FFF, then writes 20 records of 8 words: 160 words, 0x1000 to
            // 0x109F, the same range `Check.Holds(drive, 0x1000, 20)` verifies.
            return Firmware(version, new[] { Erase(0x1000, 0x1FFF) }, Data(0x1000, 20));
        }

        // The Ember boot table: STX, hex byte tokens, ETX.
        public static string Ember(int key = 0x08AA)
        {
            var words = new List<int> { key, 0, 0, 0, 0, 0, 0, 0, 0, 0x0000, 0x8000, 3, 0x0000, 0x8000, 0x1111, 0x2222, 0x3333, 0 };
            // Each word becomes two tokens, low byte first; 18 words give 36 space-separated
            // tokens before CRLF and ETX.
            var bytes = words.SelectMany(w => new[] { w & 0xff, w >> 8 }).Select(b => b.ToString("X2"));
            return "\u0002" + string.Join(" ", bytes) + "\r\n\u0003";
        }
    }

    // FirmwareUpgrade set up as FirmwareUpdateForm.verifySetOptions sets it up, with a callback
    // that closes the library on the end and on an error, as the form does.
    public class Download
    {
        public string Firmware;
        public string Port;
        public string Ember = "";
        public string Resident = "";
        public fwu_DriveModel Model = fwu_DriveModel.CDHD;
        public string Id = "0";
        public int BaudRate = 115200;
        public int Protocol = 0;
        public fwu_mode Mode = fwu_mode.sw_mode;
        public fwu_optiLevel Optimization = fwu_optiLevel.mergeLines;
        public int FastBaudRate = 0;
        public readonly List<string> Messages = new List<string>();
        public fwu_MsgType Last = fwu_MsgType.ready;
        // Called with the line number of each line or erase message, before the line is sent.
        public Action<int> OnLine = lineNum => { };

        public fwu_status Run(Line line, int seconds = 60)
        {
            var lib = new FirmwareUpgrade();
            lib.callBackFunc = (type, lineNum, percent, msg) =>
            {
                lock (Messages)
                {
                    // The callback runs on the download thread, so the list is locked here and in
                    // `Said`.
                    Messages.Add(type + ": " + msg);
                }
                if (type == fwu_MsgType.sendingLine || type == fwu_MsgType.eraseLine)
                {
                    OnLine(lineNum);
                }
                // `done`, `error` and `emberError` are the final messages; `Last` keeps the last
                // of them and the library is closed from within its own callback.
                if (type == fwu_MsgType.done || type == fwu_MsgType.error || type == fwu_MsgType.emberError)
                {
                    Last = type;
                    lib.fwuClose();
                }
                return true;
            };
            // File names, drive model, port and options are all set before `fwuStartDownload`;
            // logging is fixed at the per-line level. A null `Port` falls back to the line's
            // `COM2` link.
            lib.fwuSetFileNames(Ember, Firmware, Resident);
            lib.fwuSetDriveModel(Model);
            lib.fwuSetComPort(Port ?? line.Port, BaudRate, Protocol, Id);
            lib.fwuSetOptions(Mode, Optimization, fwu_logLevel.logLine, FastBaudRate);
            fwu_status status = lib.fwuStartDownload();
            // The private `downloadThread` is read by reflection so the run can be awaited. It is
            // null when the start did not create a thread, and the status is then returned at
            // once.
            var thread = (Thread)typeof(FirmwareUpgrade).GetField("downloadThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lib);
            if (thread != null)
            {
                Assert.True(thread.Join(seconds * 1000), "no end of download: " + string.Join(" | ", Messages));
            }
            return status;
        }

        public bool Said(string text)
        {
            lock (Messages)
            {
                return Messages.Any(m => m.Contains(text));
            }
        }
    }

    public static class Check
    {
        // Every word of the records from the address on is in the drive.
        public static void Holds(Drive drive, int address, int records, int words = 8)
        {
            // Walks every word address the records cover; the first missing or different word
            // fails with its address.
            for (long a = address; a < address + records * words; a++)
            {
                Assert.True(drive.Words.ContainsKey(a), "word missing at 0x" + a.ToString("X"));
                Assert.Equal(Hex.Word(a), drive.Words[a]);
            }
        }
    }

    // The program's main window built in this process as Main builds it. The test runner stands
    // for its exe, so FWU_Config.xml and the log are beside the runner; COM2 is the line's end.
    public sealed class Window : IDisposable
    {
        /// <summary>
        /// `Application.ExecutablePath` here is the test runner, so the config and log paths point
        /// beside it, not beside the program.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(Application.ExecutablePath);
        public static readonly string Config = Path.Combine(Dir, "FWU_Config.xml");
        public readonly FirmwareUpdateForm Form;

        public Window(Line line, FwuOptions options)
        {
            // The current directory moves to the line's folder so that the port name `COM2`
            // reaches the socat link there. The config is written before the form is built, so the
            // form starts from these options.
            Environment.CurrentDirectory = line.Dir;
            using (var writer = File.Create(Config))
            {
                new XmlSerializer(typeof(FwuOptions)).Serialize(writer, options);
            }
            Form = new FirmwareUpdateForm();
            Form.Show();
            // Processes pending window messages so the form's startup work completes before the
            // test continues.
            Application.DoEvents();
        }

        public static FwuOptions Options()
        {
            using (var reader = File.OpenRead(Config))
            {
                return (FwuOptions)new XmlSerializer(typeof(FwuOptions)).Deserialize(reader);
            }
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Dir, "FirmwareUpdate.Log")); } }

        public T Get<T>(string field)
        {
            // Reads a private instance field; a wrong name gets null from `GetField` and then
            // throws.
            return (T)typeof(FirmwareUpdateForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            typeof(FirmwareUpdateForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        public string Text(string control)
        {
            return Get<Control>(control).Text.Trim();
        }

        public object Call(string method, params object[] args)
        {
            return typeof(FirmwareUpdateForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(Form, args);
        }

        public void Click(string handler)
        {
            // Event handlers are invoked directly with the form as sender and empty event
            // arguments.
            Call(handler, Form, EventArgs.Empty);
        }

        // Start, then the window's messages until the download has ended; the status line.
        public string Download(int seconds = 90)
        {
            Click("btnStart_Click");
            // Pumps messages every 10 ms, up to seconds × 100 times, until the form's `fwuLib`
            // field goes null, which this loop treats as the end of the download. A last
            // `DoEvents` applies the final label update before it is read.
            for (int i = 0; i < seconds * 100 && Get<FirmwareUpgrade>("fwuLib") != null; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
            return Text("lblInProgress");
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
