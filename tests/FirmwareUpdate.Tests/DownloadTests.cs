/*
 * Runs whole firmware downloads over a serial line to the drive at its far end, then checks what
 * the drive took: its command lines, erase ranges, packet count and held flash words. Each test
 * builds a Line, sets the drive's fields and starts it, then passes a Download the files written
 * into the line's folder. Run(line) performs the transfer, and the test reads the messages it
 * gave. Model and BootMode are set before Start, because Drive.Start picks boot, Modbus or command
 * mode from them only once. RefuseCount and RefuseAnswer may change while the drive runs.
 */
using System.IO;
using System.Linq;
using DriveStandIn;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void SoftwareModeDownloadsMergedRecordsIntoTheDrive()
        {
            using (var line = new Line().Start())
            {
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()) };
                // Run gives the status of the call, and Last gives the type of its final message.
                // The two can differ, as in the refusal test below.
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
                // Drive.Erase logs each erase line as its two 32-bit addresses in eight hex
                // digits. Erased is cleared at every EMBER, so one entry means one erase line in
                // this download.
                Assert.Equal(new[] { "0x00001000-0x00001FFF" }, line.Drive.Erased);
                Assert.Contains("EMBER", line.Drive.Commands);
                // Drive.Packet counts every ':' record and '#' erase line it reads, refused ones
                // too. With merging off the same file costs 22 packets (see
                // WithoutOptimizationEachRecordIsItsOwnPacket), so fewer means records were
                // joined.
                Assert.True(line.Drive.Packets < 22, "records were not merged");
            }
        }

        [Fact]
        public void AnOlderResidentIsReplacedBeforeTheFirmware()
        {
            using (var line = new Line().Start())
            {
                // The drive reports an older resident than the 1.2.0 file written below, so the
                // download must replace it first.
                line.Drive.ResidentVersion = "1.1.0";
                line.File("HD_Resident.i00", Hex.Firmware("1.2.0", new[] { Hex.Erase(0x3000, 0x3FFF) }, Hex.Data(0x3000, 2)));
                // Resident names a file that is never written. The message checked below shows
                // that HD_Resident.i00, written beside it, is the file downloaded.
                var download = new Download
                {
                    Firmware = line.File("Drive_FW.i00", Hex.Small("1.6.2")),
                    Resident = Path.Combine(line.Dir, "Resident.i00")
                };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Assert.True(download.Said("Downloading Resident from file: " + line.Dir + "\\HD_Resident.i00"));
                // Both regions remain: Drive.Erase drops words only inside the firmware's own
                // erase range, which does not reach 0x3000.
                Check.Holds(line.Drive, 0x3000, 2);
                Check.Holds(line.Drive, 0x1000, 20);
                // Two EMBER lines mean the resident and the firmware each entered download mode on
                // their own.
                Assert.Equal(2, line.Drive.Commands.Count(c => c == "EMBER"));
            }
        }

        [Fact]
        public void TheSecondModelLeavesModbusForTheDownload()
        {
            // Start waits until Model is set, because Drive.Start opens an LXM28 in Modbus mode.
            // The download must first send an eight-byte frame of function 0xC8 or 0xC9 with a
            // fitting CRC; only then does Drive.Modbus switch the drive to ASCII commands.
            using (var line = new Line())
            {
                line.Drive.Model = "LXM28";
                line.Start();
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()), Model = fwu_DriveModel.LXM28, Id = "4" };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Assert.True(download.Said("To Ascii status: True"));
                Check.Holds(line.Drive, 0x1000, 20);
            }
        }

        [Fact]
        public void HardwareModeSendsTheEmberAgainstItsEchoThenTheFirmware()
        {
            using (var line = new Line())
            {
                // In boot mode the drive echoes every byte of the Ember table until a block of
                // count 0. Only then does it take command lines, so the firmware follows the
                // echoed Ember.
                line.Drive.BootMode = true;
                line.Start();
                var download = new Download
                {
                    Firmware = line.File("Drive_FW.i00", Hex.Small()),
                    Ember = line.File("Ember.a00", Hex.Ember()),
                    Mode = fwu_mode.hw_mode
                };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.True(download.Said("Ember successfully downloaded"));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
            }
        }

        [Fact]
        public void WithoutOptimizationEachRecordIsItsOwnPacket()
        {
            using (var line = new Line().Start())
            {
                // With merging off, every line the drive takes is one packet. The 22 counted here
                // is the figure the merging test compares against.
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()), Optimization = fwu_optiLevel.none };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
                Assert.Equal(22, line.Drive.Packets);
            }
        }

        [Fact]
        public void HighSpeedSwitchesTheDriveTo115200BeforeTheDownload()
        {
            using (var line = new Line().Start())
            {
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()), BaudRate = 19200, Protocol = 7, FastBaudRate = 115200 };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Assert.True(download.Said("High Speed status: 1"));
                // Commands keeps the lines in the order the drive took them. Comparing indexes
                // therefore shows that the baud switch came before download mode began.
                int baud = line.Drive.Commands.IndexOf("BAUDRATE 115200");
                Assert.True(baud >= 0 && baud < line.Drive.Commands.IndexOf("EMBER"));
            }
        }

        [Fact]
        public void ADriveThatKeepsAskingForTheFileAgainEndsInAnError()
        {
            using (var line = new Line().Start())
            {
                // The drive refuses the next 100 packets with F, far more than the download will
                // retry.
                line.Drive.RefuseCount = 100;
                line.Drive.RefuseAnswer = "F";
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()) };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.error, download.Last);
                Assert.True(download.Said("File Retry 1"));
                // Two packets: the file's first packet, then that packet again after the single
                // file retry. The second refusal ends the download, and refused packets are never
                // written.
                Assert.Equal(2, line.Drive.Packets);
                Assert.Empty(line.Drive.Words);
            }
        }

        [Fact]
        public void RecordsMergeOnlyWhenContiguousOfOneTypeAndWithinTheCountBound()
        {
            using (var line = new Line().Start())
            {
                string firmware = Hex.Firmware("1.5.3", new[] { Hex.Erase(0x1000, 0x1FFF) },
                    Hex.Data(0x1000, 3),                             // one packet
                    Hex.Data(0x1100, 1),                             // not at the end of the last: a new packet
                    new[] { Hex.Record(0x1108, 5, new int[16]) },    // another type: a new packet
                    Hex.Data(0x1200, 1),                             // a new packet
                    Hex.Data(0x1208, 1, 4),                          // under 9 bytes: a new packet
                    Hex.Data(0x2000, 16));                           // 15 records fill 240 bytes of the 250: two packets
                var download = new Download { Firmware = line.File("Drive_FW.i00", firmware) };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                // This is 1 packet for the erase line, 5 for the separate records above, and 2 for
                // the 16 records at 0x2000, since a sixteenth record would bring the first packet
                // to 256 bytes. The last 1 is for the end-of-file record.
                Assert.Equal(1 + 5 + 2 + 1, line.Drive.Packets);
                // The type-5 record at 0x1108 is not checked, because Drive.Record stores words
                // only for type 0 records.
                Check.Holds(line.Drive, 0x1000, 3);
                Check.Holds(line.Drive, 0x1100, 1);
                Check.Holds(line.Drive, 0x1200, 1);
                Check.Holds(line.Drive, 0x1208, 1, 4);
                // Each record is 16 bytes (240 over 15), which Drive.Record stores as 8 words. So
                // the 16 records fill addresses 0x2000 to 0x207F.
                Check.Holds(line.Drive, 0x2000, 16);
            }
        }

        [Fact]
        public void AnEraseLineWithAWrongChecksumIsNotSent()
        {
            using (var line = new Line().Start())
            {
                string erase = Hex.Erase(0x1000, 0x1FFF);
                // Overwrites the line's last two hex characters with 00. That is where the
                // checksum byte sits, so the sum no longer fits.
                erase = erase.Substring(0, erase.Length - 2) + "00";
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Firmware("1.5.3", new[] { erase }, Hex.Data(0x1000, 1))) };
                download.Run(line);
                Assert.Equal(fwu_MsgType.error, download.Last);
                Assert.True(download.Said("Error prepare Erase Line"));
                // No packets reach the drive: the bad line is caught while the file is prepared,
                // before anything is sent.
                Assert.Equal(0, line.Drive.Packets);
            }
        }

        [Theory]
        [InlineData("2.1.9", "1.6.2", 0x1000, 0x5000)]   // x.2.0 needed by a 1.6 file; DDHD resident
        [InlineData("3.1.6", "1.5.3", 0x410000, 0x6000)] // 0.1.7 needed by an erase above 0x400000; LXM28 resident
        [InlineData("1.2.0", "1.6.2", 0x1000, -1)]
        [InlineData("0.1.7", "1.5.3", 0x410000, -1)]
        public void TheResidentIsReplacedWhenTheFileNeedsANewerOneChosenByItsMajorDigit(string resident, string version, int erase, int residentWords)
        {
            using (var line = new Line().Start())
            {
                // The drive reports this resident. Whether it is replaced depends on the file
                // version and erase address in each case above; -1 marks the cases where it stays.
                line.Drive.ResidentVersion = resident;
                foreach (var file in new[] { "HD_Resident.i00", "DDHD_Resident.i00", "LXM28_Resident.i00" })
                {
                    // All three resident files are written, each with one record at its own
                    // address (HD 0x3000, DDHD 0x5000, LXM28 0x6000). The words held then show
                    // which file was chosen.
                    line.File(file, Hex.Firmware("1.2.0", Hex.Data(file.StartsWith("HD") ? 0x3000 : file.StartsWith("DDHD") ? 0x5000 : 0x6000, 1)));
                }
                var download = new Download
                {
                    Firmware = line.File("Drive_FW.i00", Hex.Firmware(version, new[] { Hex.Erase(erase, erase + 0xFFF) }, Hex.Data(0x1000, 2))),
                    Resident = Path.Combine(line.Dir, "Resident.i00")
                };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                // A record is 8 words, so the firmware's two records give 16 and a downloaded
                // resident adds 8 more.
                Assert.Equal(residentWords > 0 ? 16 + 8 : 16, line.Drive.Words.Count);
                if (residentWords > 0)
                {
                    Check.Holds(line.Drive, residentWords, 1);
                }
            }
        }

        [Fact]
        public void ADriveThatDoesNotAnswerToItsIdIsSelectedAsZero()
        {
            using (var line = new Line().Start())
            {
                // The drive's Id is 0, so a line selecting 3 makes Drive.Command drop every line,
                // unanswered and unrecorded. This lasts until a line selecting 0 arrives.
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()), Id = "3" };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.True(download.Said("Fail to select drive ID 3"));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
            }
        }

        [Theory]
        [InlineData("O", "Line Retry 1")]
        [InlineData("F", "File Retry 1")]
        public void ADriveThatAsksOnceForTheLineOrTheFileAgainGetsIt(string answer, string retry)
        {
            using (var line = new Line().Start())
            {
                // One refusal: O makes the download resend that line, and F resends the whole
                // file. The refused packet is not written, so all 20 records still arrive.
                line.Drive.RefuseCount = 1;
                line.Drive.RefuseAnswer = answer;
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()) };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.True(download.Said(retry));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
            }
        }

        [Fact]
        public void AfterTheThirdEraseAFailedLineRestartsTheDriveAndResumesAfterTheLastErase()
        {
            using (var line = new Line().Start())
            {
                string firmware = Hex.Firmware("1.5.3", new[] { Hex.Erase(0x1000, 0x1FFF), Hex.Erase(0x2000, 0x2FFF), Hex.Erase(0x3000, 0x3FFF) }, Hex.Data(0x1000, 20));
                var download = new Download { Firmware = line.File("Drive_FW.i00", firmware) };
                bool refused = false;
                download.OnLine = lineNum =>
                {
                    if (lineNum == 5 && !refused)
                    {
                        refused = true;
                        line.Drive.RefuseCount = 3;
                    }
                };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.True(download.Said("Restart and Retry"));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Assert.Equal(2, line.Drive.Commands.Count(c => c == "EMBER"));
                // The second EMBER marks the restart and clears Erased. Erased stays empty, so
                // none of the three erase lines was sent again when the download resumed.
                Assert.Empty(line.Drive.Erased);
                Check.Holds(line.Drive, 0x1000, 20);
            }
        }

        [Fact]
        public void ADriveThatStopsEchoingTheEmberEndsInAnError()
        {
            using (var line = new Line())
            {
                line.Drive.BootMode = true;
                line.Start();
                // Drive.Boot echoes the A and the two key bytes. It then sees 0x08AB is not 0x08AA
                // and reads on without echoing, so the download's next word gets no echo.
                var download = new Download
                {
                    Firmware = line.File("Drive_FW.i00", Hex.Small()),
                    Ember = line.File("Ember.a00", Hex.Ember(0x08AB)),
                    Mode = fwu_mode.hw_mode
                };
                download.Run(line);
                Assert.True(download.Said("Ember echo error. Send: 0 Received: 252"));
                Assert.Equal(fwu_MsgType.error, download.Last);
            }
        }

        [Fact]
        public void AMissingOrEmptyFileEndsInAnError()
        {
            using (var line = new Line())
            {
                // A file that does not exist, read for the second model.
                var download = new Download { Firmware = Path.Combine(line.Dir, "Missing.i00"), Model = fwu_DriveModel.LXM28 };
                download.Run(line);
                Assert.True(download.Said("Exception reading file: " + download.Firmware));
                Assert.Equal(fwu_MsgType.error, download.Last);

                // Only line breaks: a file with no records counts as empty.
                download = new Download { Firmware = line.File("Empty.i00", "\r\n\r\n") };
                download.Run(line);
                Assert.True(download.Said("Empty file: " + download.Firmware));
                Assert.Equal(fwu_MsgType.error, download.Last);
            }
        }

        [Fact]
        public void APortThatWillNotOpenIsReported()
        {
            using (var line = new Line())
            {
                // COM9 here is a path in the test folder that names no port, so opening fails and
                // Run returns comError.
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()), Port = Path.Combine(line.Dir, "COM9") };
                Assert.Equal(fwu_status.comError, download.Run(line));
                Assert.True(download.Said("Fail to open port: " + download.Port));
            }
        }
    }
}
