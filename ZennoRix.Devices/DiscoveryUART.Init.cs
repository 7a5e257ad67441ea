using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	public partial class DiscoveryUART
	{
		#region static DiscoveryUART()
		/// <summary>
		/// The framed binary packet (921600 baud): the core header (the start-of-frame byte), then
		/// the length byte, the command, the optional data byte and 16-bit data2, and the CRC:
		/// <c>A5 len cmd [data] [data2 hi lo] crc_hi crc_lo</c>. The length byte counts itself and
		/// everything after it; CORE_PACKET_SIZE + SOF_SIZE are the start byte and the length byte.
		/// The CRC is CRC16_CCITT_1 over the length byte through the last data byte.
		/// </summary>
		static DiscoveryUART()
		{
			// The legacy search sequence (57600 baud), each byte sent in its own frame.
			SEARCH_SEQUENCE = new byte[] { 0x55, 0xAA, 0x33, 0xCC };
			SOF_PATTERN = new byte[] { 0xA5 };
			bcrcTool = new CRCTool();
			bcrcTool.Init(CRCTool.CRCCode.CRC16_CCITT_1);

			CORE_PACKET_SIZE = SOF_PATTERN.Length;
			SOF_SIZE = 1;
			CMD_SIZE = 1;
			DATA_SIZE = 1;
			DATA2_SIZE = 2;
			CRC_SIZE = 2;

			SOF_INDEX = 0;
			PLB_INDEX = CORE_PACKET_SIZE;
			CMD_INDEX = PLB_INDEX + 1;
			DATA_INDEX = CMD_INDEX + CMD_SIZE;
			DATA2_INDEX = DATA_INDEX + DATA_SIZE;
		}
		#endregion static DiscoveryUART()
	}
}
