// Stand-in for the servo drive at the far end of the serial line: no drive is on this machine.
// It opens its end of a pseudo-terminal pair with SerialPort, as the program does, and answers
// what FirmwareUpgrade, SimpleSerialPort and FirmwareUpdateForm send: ASCII command mode, the
// download mode entered by EMBER, the boot mode of the drive's boot switch, and Modbus mode.
// Started from the command line (see Main) or built in-process by the tests.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace DriveStandIn
{
    public class Drive
    {
        public string Model = "CDHD";
        public string Id = "0";
        public bool Enabled;
        public string FirmwareVersion = "1.5.0";
        public string ResidentVersion = "1.2.0";
        public string FpgaVersion = "1.0";
        public bool BootMode;
        // The next RefuseCount packets are answered with RefuseAnswer ("O": send the line again,
        // "F": send the file again) and not written.
        public int RefuseCount;
        public string RefuseAnswer = "O";
        // What the drive has taken: command lines, packets, erase ranges and flash words.
        public readonly List<string> Commands = new List<string>();
        public readonly List<string> Erased = new List<string>();
        public readonly SortedDictionary<long, int> Words = new SortedDictionary<long, int>();
        public int Packets;

        enum Mode { Command, Download, Boot, Modbus }
        SerialPort port;
        Thread thread;
        volatile bool stop;
        Mode mode;
        bool selected = true;
        long upperAddress;
        int wordsReceived;

        public void Start(string portName)
        {
            port = new SerialPort(portName, 115200);
            port.Encoding = Encoding.GetEncoding(28591);
            port.ReadTimeout = 100;
            port.Open();
            mode = BootMode ? Mode.Boot : Model == "LXM28" ? Mode.Modbus : Mode.Command;
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stop = true;
            thread.Join();
            port.Close();
        }

        void Run()
        {
            var line = new StringBuilder();
            var frame = new List<byte>();
            try
            {
                while (true)
                {
                    if (mode == Mode.Boot)
                    {
                        Boot();
                        continue;
                    }
                    if (mode == Mode.Download)
                    {
                        Packet();
                        continue;
                    }
                    int b = Next();
                    if (mode == Mode.Modbus)
                    {
                        frame.Add((byte)b);
                        Modbus(frame);
                    }
                    else if (mode == Mode.Command && b == '\r')
                    {
                        Command(line.ToString().Trim());
                        line.Clear();
                    }
                    else if (mode == Mode.Command && b != '\n')
                    {
                        line.Append((char)b);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        int Next()
        {
            while (true)
            {
                if (stop)
                {
                    throw new OperationCanceledException();
                }
                try
                {
                    return port.ReadByte();
                }
                catch (TimeoutException)
                {
                }
            }
        }

        void Command(string cmd)
        {
            string up = cmd.ToUpperInvariant();
            if (up.StartsWith("\\"))
            {
                selected = up.Substring(1).Trim() == Id;
            }
            if (!selected)
            {
                return;
            }
            Commands.Add(cmd);
            string answer = cmd + "\r\n";
            if (up == "VER")
            {
                answer += "Firmware Version: " + FirmwareVersion + "\r\nResident Version: " + ResidentVersion +
                          "\r\nFPGA Version: " + FpgaVersion + "\r\n";
            }
            else if (up == "INFO")
            {
                answer += "Firmware Version: " + FirmwareVersion + "\r\nDrive model number: " + Model + "\r\n";
            }
            else if (up == "ACTIVE")
            {
                answer += (Enabled ? "1" : "0") + "\r\n";
            }
            else if (up == "K")
            {
                Enabled = false;
            }
            if (up == "EMBER")
            {
                mode = Mode.Download;
                wordsReceived = 0;
                upperAddress = 0;
                Erased.Clear();
            }
            else if (up == "MODBUS 2")
            {
                mode = Mode.Modbus;
            }
            else
            {
                answer += "->";
            }
            port.Write(answer);
        }

        // Download mode: on the wire "#1" stands for '#' and "#2" for '\'.
        int Unescaped()
        {
            int b = Next();
            if (b != '#')
            {
                return b;
            }
            b = Next();
            return b == '1' ? '#' : b == '2' ? '\\' : b;
        }

        static bool ChecksumFits(List<int> bytes, int checksum)
        {
            return ((0x100 - (bytes.Sum() & 0xff)) & 0xff) == checksum;
        }

        void Packet()
        {
            int start = Unescaped();
            if (start != ':' && start != '#')
            {
                return;
            }
            var bytes = new List<int>();
            int count = start == ':' ? Unescaped() : 8;
            if (start == ':')
            {
                bytes.Add(count);
                count += 3;
            }
            else
            {
                Unescaped(); // the second character of the erase line
            }
            for (int i = 0; i < count; i++)
            {
                bytes.Add(Unescaped());
            }
            int checksum = Unescaped();
            Packets++;
            if (RefuseCount > 0)
            {
                RefuseCount--;
                port.Write(RefuseAnswer + "\r\n");
                return;
            }
            if (!ChecksumFits(bytes, checksum))
            {
                port.Write("F\r\n");
                return;
            }
            if (start == '#')
            {
                Erase(bytes);
                port.Write("ka\r\n");
                return;
            }
            Record(bytes);
            port.Write("ka\r\n");
        }

        void Erase(List<int> bytes)
        {
            long from = ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | (long)bytes[3];
            long to = ((long)bytes[4] << 24) | ((long)bytes[5] << 16) | ((long)bytes[6] << 8) | (long)bytes[7];
            Erased.Add(string.Format("0x{0:X8}-0x{1:X8}", from, to));
            foreach (long address in Words.Keys.Where(a => a >= from && a <= to).ToList())
            {
                Words.Remove(address);
            }
        }

        // bytes: count, address high, address low, type, data. Addresses count 16-bit words.
        void Record(List<int> bytes)
        {
            int count = bytes[0];
            long address = upperAddress + (bytes[1] << 8) + bytes[2];
            switch (bytes[3])
            {
                case 0:
                    for (int i = 0; i < count; i += 2)
                    {
                        int low = i + 1 < count ? bytes[5 + i] : 0;
                        Words[address + i / 2] = (bytes[4 + i] << 8) | low;
                        wordsReceived++;
                    }
                    break;
                case 1:
                    Console.WriteLine("end of file: erased " + string.Join(", ", Erased) + "; words received " +
                                      wordsReceived + ", held " + Words.Count + "; packets since start " + Packets);
                    mode = Model == "LXM28" ? Mode.Modbus : Mode.Command;
                    selected = true;
                    break;
                case 4:
                    upperAddress = ((long)bytes[4] << 24) | ((long)bytes[5] << 16);
                    break;
            }
        }

        // Boot mode: "A" is echoed, then every byte of the boot table: key AA 08, 8 reserved
        // words, a 32-bit entry point, blocks of word count, 32-bit destination and data words,
        // until a block of count 0. The loaded Ember then answers as command mode.
        void Boot()
        {
            while (Next() != 'A')
            {
            }
            port.Write("A");
            if (EchoWord() != 0x08AA)
            {
                // A wrong key: the boot loader stops echoing.
                while (true)
                {
                    Next();
                }
            }
            for (int i = 0; i < 10; i++)
            {
                EchoWord();
            }
            for (int count = EchoWord(); count != 0; count = EchoWord())
            {
                for (int i = 0; i < count + 2; i++)
                {
                    EchoWord();
                }
            }
            mode = Mode.Command;
        }

        int EchoWord()
        {
            int low = Next();
            port.Write(new[] { (byte)low }, 0, 1);
            int high = Next();
            port.Write(new[] { (byte)high }, 0, 1);
            return (high << 8) | low;
        }

        // Modbus RTU: address F8, function, data, CRC low byte first. Bytes are skipped until a
        // frame fits.
        void Modbus(List<byte> frame)
        {
            while (frame.Count > 0)
            {
                int length = frame[0] != 0xF8 ? 0 : frame.Count < 2 ? -1
                           : frame[1] == 0x2B ? 7 : (frame[1] == 0xC8 || frame[1] == 0xC9) ? 8 : 0;
                if (length < 0 || frame.Count < length)
                {
                    return;
                }
                if (length > 0 && Crc(frame.Take(length - 2)) == (frame[length - 2] | (frame[length - 1] << 8)))
                {
                    if (frame[1] == 0x2B)
                    {
                        Identification();
                    }
                    else
                    {
                        mode = Mode.Command;
                        selected = true;
                    }
                    frame.RemoveRange(0, length);
                }
                else
                {
                    frame.RemoveAt(0);
                }
            }
        }

        void Identification()
        {
            var reply = new List<byte> { 0xF8, 0x2B, 0x0E, 0x03, 0x83, 0x00, 0x00, 10 };
            string[] objects = { "Drive stand-in", "SI-" + Model, FirmwareVersion, "Servo drive", Model, "FWU",
                                 "TR-1", null, "2026-01-01", "SN" + Id.PadLeft(6, '0'), "0" };
            byte id = 0;
            foreach (string text in objects)
            {
                if (text == null)
                {
                    reply.AddRange(new byte[4]);
                    continue;
                }
                reply.Add(id++);
                reply.Add((byte)text.Length);
                reply.AddRange(Encoding.ASCII.GetBytes(text));
            }
            int crc = Crc(reply);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            port.Write(reply.ToArray(), 0, reply.Count);
        }

        static int Crc(IEnumerable<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        // DriveStandIn.exe PORT [--model CDHD|LXM28] [--id N] [--enabled] [--fw V] [--resident V]
        //                       [--fpga V] [--boot] [--refuse N] [--answer O|F]
        public static void Main(string[] args)
        {
            var drive = new Drive();
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--model": drive.Model = args[++i]; break;
                    case "--id": drive.Id = args[++i]; break;
                    case "--enabled": drive.Enabled = true; break;
                    case "--fw": drive.FirmwareVersion = args[++i]; break;
                    case "--resident": drive.ResidentVersion = args[++i]; break;
                    case "--fpga": drive.FpgaVersion = args[++i]; break;
                    case "--boot": drive.BootMode = true; break;
                    case "--refuse": drive.RefuseCount = int.Parse(args[++i]); break;
                    case "--answer": drive.RefuseAnswer = args[++i]; break;
                }
            }
            drive.Start(args[0]);
            Console.WriteLine("drive stand-in " + drive.Model + " ID " + drive.Id + " on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
