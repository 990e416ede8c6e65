/*
 * Starts the built tool as a separate process for each command-line switch. It checks the printed
 * text, the exit code and the lines the tool left in the device file. Smbios and DeviceList build
 * the device-file lines that choose and fill the two wireless reply formats. Device.Stored reads
 * back what a write (command 2) stored under its type. Failure paths are driven by lines that give
 * a return code instead of data.
 */
using System;
using System.Linq;
using Xunit;

namespace wmiMFGTool.Tests
{
    /// <summary>
    /// Each test runs wmiMFGTool.exe under mono against a device file that it writes.
    /// </summary>
    public class ProgramTests
    {
        static string Smbios(string wirelessFlag)
        {
            // This builds one type 0 structure of length 12h with the flag at offset 0Eh and an
            // empty string area (00-00), then the end structure.
            return "SMBIOS=00-12-00-00-00-00-00-F0-00-0F-00-00-00-00-" + wirelessFlag + "-00-00-00-00-00-7F-04-01-00-00-00";
        }

        /// <summary>
        /// A 0x1B reply: bytes 0 and 1 are 01 02, the count at byte 7, then 16-byte entries of
        /// type and status dword.
        /// </summary>
        static string DeviceList(int count, params byte[] typeAndStatus)
        {
            // For example, DeviceList(1, 0, 0x01) gives 32 bytes: 01 02 at 0, a count of 1 at 7,
            // type 0 at 16 and status 01 at 27 (16 + 11). The count is independent of the pairs,
            // so DeviceList(5) gives a count of 5 with all entries zero.
            byte[] reply = new byte[16 + 16 * count];
            reply[0] = 0x01;
            reply[1] = 0x02;
            reply[7] = (byte)count;
            for (int i = 0; i < typeAndStatus.Length / 2; i++)
            {
                reply[16 + 16 * i] = typeAndStatus[2 * i];
                reply[16 + 16 * i + 11] = typeAndStatus[2 * i + 1];
            }
            return "1.1B=" + BitConverter.ToString(reply);
        }

        static string RadioLines(string output)
        {
            // The output is split on '\n', and Trim then removes a trailing '\r'. The kept lines
            // are joined with commas in printed order.
            return String.Join(",", output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("present:") || l.Contains("enabled:")));
        }

        [Fact]
        public void NoArgument_PrintsTheUsageLines()
        {
            // With an empty device file the BIOS class still has an instance. Each read finds no
            // key and gets return code 4.
            Device.Write();
            string output = Device.Run();
            Assert.Equal(0, Device.ExitCode);
            Assert.Contains("Usage : wmiMFGTool.exe /GETWIRELESS", output);
            Assert.Contains("Usage : wmiMFGTool.exe /SETWARRANTY date", output);
            Assert.Contains("Usage : wmiMFGTool.exe /SMARTADAPTER", output);
        }

        [Theory]
        [InlineData("01", "WLAN present: yes,WLAN enabled: no,WWAN present: yes,WWAN enabled: yes,Bluetooth present: yes,Bluetooth enabled: yes,GPS present: no,GPS enabled: no")]
        [InlineData("00", "WLAN present: yes,WLAN enabled: yes,WWAN present: no,WWAN enabled: no,Bluetooth present: yes,Bluetooth enabled: no,GPS present: no,GPS enabled: no")]
        public void GetWireless_ReadsTheDeviceListWhenSmbiosSetsItsFlag_ElseTheBitmask(string flag, string radios)
        {
            // The list has WLAN off, Bluetooth and WWAN on; the bitmask WLAN and Bluetooth present, WLAN on.
            Device.Write(Smbios(flag), DeviceList(3, 0, 0x0E, 1, 0x01, 2, 0x01), "1.05=03-01-00-00");
            // Both rows expect all four radios to be printed. A radio that its source does not
            // list reads present: no and enabled: no, as GPS does in both rows.
            Assert.Equal(radios, RadioLines(Device.Run("/GETWIRELESS")));
        }

        [Fact]
        public void GetWireless_FailsOnMoreThanFourListedDevices()
        {
            // Only the count byte is 5 and the entries are zero, so the failure comes from the
            // count. A nonzero exit code is expected too.
            Device.Write(Smbios("01"), DeviceList(5));
            Assert.Contains("Invalid wireless device count: 5", Device.Run("/GETWIRELESS"));
            Assert.NotEqual(0, Device.ExitCode);
        }

        [Fact]
        public void GetWireless_FailsWithoutTheBiosInterface()
        {
            Device.Write();
            // The variable still names the deleted file, so the BIOS class has no instance at all.
            System.IO.File.Delete(Device.File);
            Assert.Contains("error = 65535", Device.Run("/GETWIRELESS"));
        }

        [Theory]
        [InlineData("/ALLWLOFF", "01-02-FE-00")]
        [InlineData("/ALLWLON", "01-02-FE-01")]
        public void AllWireless_WritesTheReadBytesBackWithTheSwitch(string command, string sent)
        {
            Device.Write(Smbios("01"), DeviceList(1, 0, 0x01));
            Device.Run(command);
            // The first four bytes of the read reply (01-02-00-00) come back with byte 2 set to FE
            // and byte 3 set to the switch.
            Assert.Equal(sent, Device.Stored("2.1B"));
        }

        [Fact]
        public void AllWireless_WritesNothingAfterAFailedRead()
        {
            Device.Write(Smbios("01"), "1.1B=!35");
            Assert.Contains("Error:35h", Device.Run("/ALLWLOFF"));
            // A '!' line never stores anything, so a missing 2.1B line shows that the tool sent no
            // write.
            Assert.Null(Device.Stored("2.1B"));
        }

        [Fact]
        public void SetWarranty_SendsTheDateAsAscii()
        {
            Device.Write();
            Assert.Contains("Warranty Date set to 20261214", Device.Run("/SETWARRANTY", "20261214"));
            // Each of the eight digits is sent as its ASCII byte, with '0' to '9' being 30h to
            // 39h.
            Assert.Equal("32-30-32-36-31-32-31-34", Device.Stored("2.10"));
        }

        [Fact]
        public void SetWarranty_PrintsAFailedWriteWithDebugOff()
        {
            Device.Write("2.10=!35");
            // The tool runs in the device folder, so this setup file turns debug output off. The
            // failed write must still be reported.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Device.Folder, "wmimfgtool.ini"), "DEBUG=false");
            Assert.Contains("Error:35h", Device.Run("/SETWARRANTY", "20261214"));
        }

        [Fact]
        public void GetWarranty_PrintsTheDevicesDate()
        {
            // The reply is eight ASCII digits, which must be printed back as text.
            Device.Write("1.10=32-30-32-36-30-31-31-35");
            Assert.Contains("Warranty start date : 20260115", Device.Run("/GETWARRANTY"));
        }

        [Theory]
        [InlineData("/SIMSECURITYON", "01-00-00-00")]
        [InlineData("/SIMSECURITYOFF", "00-00-00-00")]
        public void SimSecurity_SendsTheSettingInTheFirstByte(string command, string sent)
        {
            Device.Write();
            Device.Run(command);
            // Four bytes are stored, and only the first one carries the switch, 01 for on and 00
            // for off.
            Assert.Equal(sent, Device.Stored("2.14"));
        }

        [Theory]
        [InlineData("00", "The Smart Adapter feature is not supported on this product")]
        [InlineData("01", "The Smart Adapter power rating meets system requirement")]
        [InlineData("02", "The Smart Adapter power rating is below system requirement.")]
        [InlineData("03", "The Smart Adapter power rating is too small for the system.")]
        public void SmartAdapter_PrintsTheMessageForTheStatus(string status, string message)
        {
            // Only the first reply byte varies. Each status from 00 to 03 must give its own
            // message.
            Device.Write("1.0F=" + status + "-00-00-00");
            Assert.Contains(message, Device.Run("/SMARTADAPTER"));
        }

        [Theory]
        [InlineData("00-01", "Battery 0 - Reset", "Battery 1 - Charging")]
        [InlineData("02-FF", "Battery 0 - Discharging", "Battery 1 - Not Detected")]
        public void GetBatteryState_PrintsEachBatterysState(string reply, string first, string second)
        {
            // Each reply byte is one battery's state, in battery order. The rows show 00 as Reset,
            // 01 as Charging, 02 as Discharging and FF as Not Detected.
            Device.Write("1.1F=" + reply);
            string output = Device.Run("/GETBATTERYSTATE");
            Assert.Contains(first, output);
            Assert.Contains(second, output);
        }

        [Fact]
        public void TempUpdate_SendsFourFFBytes()
        {
            Device.Write();
            Device.Run("/TEMPUPDATE");
            Assert.Equal("FF-FF-FF-FF", Device.Stored("2.24"));
        }

        [Fact]
        public void FailedCall_PrintsTheErrorCodesText()
        {
            Device.Write("1.0F=!35");
            // The printed error carries both the code in hex and its text.
            Assert.Contains("Error:35h: Embedded controller unable to perform the command", Device.Run("/SMARTADAPTER"));
        }
    }
}
