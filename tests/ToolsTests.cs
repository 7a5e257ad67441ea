/*
 * Checks the CRC routines against known check values and against the rule that a packet with its
 * CRC appended checks to zero. Also pins Convertor's byte order and its IP-address conversions.
 * Each test makes its own CRCTool and calls Init first, since Init picks the algorithm.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;
using ZennoRix.Tools;

namespace Tests
{
    public class ToolsTests
    {
        [Theory]
        [InlineData(CRCTool.CRCCode.CRC16, 0xBB3DUL)]
        [InlineData(CRCTool.CRCCode.CRC16_CCITT_1, 0x29B1UL)]
        [InlineData(CRCTool.CRCCode.LTC_32, 0xCBF43926UL)]
        public void CrcOfTheCheckString(CRCTool.CRCCode code, ulong expected)
        {
            var crc = new CRCTool();
            crc.Init(code);
            // The leading "x" makes offset 1, length 9 cover just "123456789", so a result that
            // ignored the offset would not match.
            byte[] data = Encoding.ASCII.GetBytes("x123456789");
            Assert.Equal(expected, crc.crctablefast(data, 1, 9));
        }

        // CRC16 is appended low byte first (Parser_CYDEZO4x), CRC16_CCITT_1 high byte first and
        // checked with CalcCRCITT (DiscoveryUART): either way the CRC over the packet is 0.
        [Theory]
        [InlineData(CRCTool.CRCCode.CRC16, false)]
        [InlineData(CRCTool.CRCCode.CRC16_CCITT_1, true)]
        public void PacketWithItsCrcAppendedChecksToZero(CRCTool.CRCCode code, bool highFirst)
        {
            var crc = new CRCTool();
            crc.Init(code);
            byte[] p = { 7, 0x55, 0xAA, 1, 2, 0, 0 };
            // Only the first five bytes are covered, which leaves the last two zero slots for the
            // CRC.
            ulong c = crc.crctablefast(p, 5);
            p[5] = (byte)(highFirst ? c >> 8 : c);
            p[6] = (byte)(highFirst ? c : c >> 8);
            // With no offset or length given, the CRC covers the whole array, CRC included.
            Assert.Equal(0UL, crc.crctablefast(p));
            if (highFirst)
            {
                // Init is switched to CRC16 first, so CalcCRCITT's zero result does not rest on
                // the CCITT setting.
                crc.Init(CRCTool.CRCCode.CRC16);
                Assert.Equal(0UL, crc.CalcCRCITT(p, 0, p.Length));
            }
        }

        [Fact]
        public void ConvertorIsLittleEndian()
        {
            var b = new byte[10];
            Convertor.UInt32ToArray(0x12345678, b, 0);
            Convertor.Int32ToArray(-2, b, 4);
            Convertor.UInt16ToArray(0xABCD, b, 8);
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0xFE, 0xFF, 0xFF, 0xFF, 0xCD, 0xAB }, b);
            Assert.Equal(0x12345678u, Convertor.ToUInt32(b, 0));
            // The -2 written at offset 4 reads back unsigned as its two's complement, 0xFFFFFFFE.
            Assert.Equal(0xFFFFFFFEu, Convertor.ToUInt32(b, 4));
            Assert.Equal(0xABCD, Convertor.ToUInt16(b, 8));
            // 1.5f is 0x3FC00000, so bytes 2..5 become 00 00 C0 3F and overwrite earlier values,
            // while bytes 0 and 1 keep 78 56.
            Convertor.FloatToArray(1.5f, b, 2);
            Assert.Equal(new byte[] { 0x78, 0x56, 0, 0, 0xC0, 0x3F }, b.Take(6).ToArray());
        }

        [Fact]
        public void ConvertorIpForms()
        {
            // The low byte 0x7F (127) is the first octet.
            Assert.Equal("127.0.0.1", Convertor.UIntIPToString(0x0100007F));
            Assert.Equal(0x0100007Fu, Convertor.StringToUIntIp("127.0.0.1"));
            // Both unparsable text and an IPv6 address give 0.
            Assert.Equal(0u, Convertor.StringToUIntIp("not an ip"));
            Assert.Equal(0x0100007Fu, Convertor.IPAddressToUIntIp(IPAddress.Loopback));
            Assert.Equal(0u, Convertor.IPAddressToUIntIp(IPAddress.IPv6Loopback));
            // The flag picks the byte order: true reads 0x0A4D0002 high byte first, false reads
            // the reversed value low byte first.
            Assert.Equal(IPAddress.Parse("10.77.0.2"), Convertor.LongToIPAddr(0x0A4D0002, true));
            Assert.Equal(IPAddress.Parse("10.77.0.2"), Convertor.LongToIPAddr(0x02004D0A, false));
        }
    }
}
