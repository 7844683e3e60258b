/*
 * Checks the ScannerInformation wrapper against a small INI file whose path goes through the
 * SCANNERINFO_INI environment variable. xUnit makes a new instance for each test, so the
 * constructor rewrites the file every time and the time-zone test's change to Net1 cannot reach
 * another test. The sections give USB devices online and offline, a network device named by host
 * name, and network devices online and offline.
 */
using System;
using System.IO;
using ScannerInfoWrapper;
using Xunit;

namespace Tests
{
    // ScannerInfo.dll のスタンドインが読む INI をテストが書く
    // The test writes the INI that the ScannerInfo stand-in reads.
    public class ScannerInformationTests
    {
        public ScannerInformationTests()
        {
            string path = Path.Combine(Path.GetTempPath(), "ScannerInfoTests.ini");
            // The tests expect Type=0 to read as IsUSB true and Type=1 as false, and Online=1 as
            // online.
            File.WriteAllText(path,
                "[USB1]\nDriver=WinUSB\nVID=0x04B8\nPID=0x0110\nAddress=\nType=0\nOnline=1\n" +
                "[USB2]\nVID=0x04B8\nPID=0x0111\nType=0\nOnline=0\n" +
                "[Node]\nAddress=localhost\nType=1\nOnline=1\n" +
                "[Net1]\nAddress=cam-online\nType=1\nOnline=1\nTimeZone=9\n" +
                "[Net2]\nAddress=cam-offline\nType=1\nOnline=0\n");
            // An environment variable is process-wide, so this path holds for everything else
            // running in the test process.
            Environment.SetEnvironmentVariable("SCANNERINFO_INI", path);
        }

        [Fact]
        public void UsbSectionGivesVidPidAndEmptyAddress()
        {
            ScannerInformation info = ScannerInformation.GetScannerInformation("USB1");
            // USB1's empty Address must come back as an empty string, not null, and the hex VID
            // and PID as integers.
            Assert.Equal(("USB1", 0x04B8, 0x0110, "", true), (info.SectionName, info.VID, info.PID, info.IPAddressOrNodeName, info.IsUSB));
            ScannerInformation usb = ScannerInformation.GetUSBInformation("USB1");
            Assert.Equal((0x04B8, 0x0110, "", true), (usb.VID, usb.PID, usb.IPAddressOrNodeName, usb.IsUSB));
        }

        [Fact]
        public void NetworkNodeNameComesBackAsIpv4Address()
        {
            ScannerInformation info = ScannerInformation.GetScannerInformation("Node");
            // The Address "localhost" must come back resolved to the IPv4 loopback address.
            Assert.Equal("127.0.0.1", info.IPAddressOrNodeName);
            Assert.False(info.IsUSB);
        }

        [Fact]
        public void MissingSectionGivesNull()
        {
            Assert.Null(ScannerInformation.GetScannerInformation("Missing"));
            Assert.Null(ScannerInformation.GetUSBInformation("Missing"));
        }

        [Fact]
        public void IsOnlineFollowsTheCameraState()
        {
            // USB devices are looked up by VID and PID and network ones by address.
            Assert.True(ScannerInformation.IsOnline(0x04B8, 0x0110));
            Assert.False(ScannerInformation.IsOnline(0x04B8, 0x0111));
            Assert.True(ScannerInformation.IsOnline("cam-online"));
            Assert.False(ScannerInformation.IsOnline("cam-offline"));
        }

        [Fact]
        public void TimeZoneIsSetAndReadBack()
        {
            Assert.Equal(9, ScannerInformation.GetDeviceTimeZone("cam-online"));
            // A negative offset is accepted and read back; setting the zone on an offline device
            // returns false.
            Assert.True(ScannerInformation.SetDeviceTimeZone("cam-online", -5));
            Assert.Equal(-5, ScannerInformation.GetDeviceTimeZone("cam-online"));
            Assert.False(ScannerInformation.SetDeviceTimeZone("cam-offline", 1));
        }

        [Fact]
        public void DateTimeWorksOnlyOnAnOnlineCamera()
        {
            // Both date-time calls return only a bool, which is true just for the online address.
            Assert.True(ScannerInformation.SetDateTime("cam-online"));
            Assert.True(ScannerInformation.GetDateTime("cam-online"));
            Assert.False(ScannerInformation.SetDateTime("cam-offline"));
            Assert.False(ScannerInformation.GetDateTime("cam-offline"));
        }
    }
}
