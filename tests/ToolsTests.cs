using Xunit;
using ZennoRix.Tools;

namespace Tests
{
    public class ToolsTests
    {
        [Fact]
        public void Crc16PacketWithItsCrcChecksToZero()
        {
            var crc = new CRCTool();
            crc.Init(CRCTool.CRCCode.CRC16);
            byte[] p = { 1, 2, 3, 4, 5, 0, 0 };
            ulong c = crc.crctablefast(p, 5);
            p[5] = (byte)c; p[6] = (byte)(c >> 8);
            Assert.Equal(0UL, crc.crctablefast(p));
        }
    }
}
