using System.Linq;
using DriveStandIn;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void J4_SoftwareModeDownloadsMergedRecordsIntoTheDrive()
        {
            using (var line = new Line().Start())
            {
                var download = new Download { Firmware = line.File("Drive_FW.i00", Hex.Small()) };
                Assert.Equal(fwu_status.success, download.Run(line));
                Assert.Equal(fwu_MsgType.done, download.Last);
                Check.Holds(line.Drive, 0x1000, 20);
                Assert.Equal(new[] { "0x00001000-0x00001FFF" }, line.Drive.Erased);
                Assert.Contains("EMBER", line.Drive.Commands);
                Assert.True(line.Drive.Packets < 20, "records were not merged: " + line.Drive.Packets);
            }
        }
    }
}
