using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	public partial class DiscoveryUART
	{
		/// <summary>
		/// The search sequence is one probe frame per device type the bootloaders answer to. A framed
		/// binary packet: the length byte (counting itself, SOF, command, data and CRC), the SOF
		/// pattern, command, data, data2 (2 bytes) and the CRC-CCITT high byte first; no core header
		/// precedes it.
		/// </summary>
		static DiscoveryUART()
		{
			SEARCH_SEQUENCE = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
			SOF_PATTERN = new byte[] { 0xA5, 0x5A };
			bcrcTool = new CRCTool();
			bcrcTool.Init(CRCTool.CRCCode.CRC16_CCITT_1);
			CORE_PACKET_SIZE = 0;
			PLB_INDEX = 0;
			SOF_INDEX = 1;
			SOF_SIZE = 1 + SOF_PATTERN.Length;
			CMD_INDEX = SOF_INDEX + SOF_PATTERN.Length;
			CMD_SIZE = 1;
			DATA_INDEX = CMD_INDEX + CMD_SIZE;
			DATA_SIZE = 1;
			DATA2_INDEX = DATA_INDEX + DATA_SIZE;
			DATA2_SIZE = 2;
			CRC_SIZE = 2;
		}
	}
}
