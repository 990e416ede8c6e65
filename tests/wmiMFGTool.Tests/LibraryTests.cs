using IXVEVO.DALVITIX.WMI;
using Xunit;

namespace wmiMFGTool.Tests
{
    /// <summary>
    /// The BIOS-access library in-process. SMBios keeps the first table it reads for the whole
    /// process, so only SmbiosLookups reads one.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void SmbiosLookups_PickTheNumberedStringAndTheGivenInstance()
        {
            // Type 0 with strings 1 and 3 at offsets 4 and 5 and none (0) at 6, two type 2
            // structures, the end structure.
            Device.Write("SMBIOS=00-07-00-00-01-03-00-4F-6E-65-00-54-77-6F-00-54-68-72-65-65-00-00-"
                       + "02-05-01-00-AA-00-00-02-05-02-00-BB-00-00-7F-04-03-00-00-00");
            string first = "", third = "";
            byte second = 0;
            Assert.True(SMBios.GetString(0, 0, 4, ref first));
            Assert.True(SMBios.GetString(0, 0, 5, ref third));
            Assert.True(SMBios.GetByte(2, 1, 4, ref second));
            Assert.Equal("One", first);
            Assert.Equal("Three", third);
            Assert.Equal(0xBB, second);
            Assert.False(SMBios.GetByte(2, 2, 4, ref second));
            Assert.False(SMBios.GetString(0, 0, 6, ref first));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(4, 4)]
        [InlineData(5, 128)]
        [InlineData(1024, 1024)]
        [InlineData(4096, 4096)]
        public void ExecuteMethod_PicksTheMethodFromTheOutputSize(int asked, int returned)
        {
            Device.Write("1.1=01-02");
            byte[] outData = new byte[asked];
            string sign;
            Assert.Equal(0u, new PrivateWMI().ExecuteMethod(1, 1, new byte[0], ref outData, out sign));
            Assert.Equal(returned, outData.Length);
        }

        [Fact]
        public void GetErrorCode_PastTheTable_GivesTheBracketedNumber()
        {
            PrivateWMI wmi = new PrivateWMI();
            Assert.StartsWith("36h:", wmi.GetErrorCode(0x36));
            Assert.Equal("(55)Invalid Private WMI error code", wmi.GetErrorCode(0x37));
        }
    }
}
