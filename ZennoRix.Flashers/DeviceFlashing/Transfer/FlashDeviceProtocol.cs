/*
 * Builds request frames for a flash bootloader and decodes its replies. Short commands are 4-byte
 * frames, and write packets carry a 12-byte header with a checksum over the payload. Replies are
 * either 16-byte status records or ASCII version text. The checksum table is set up in the
 * constructor, so packets can only be built after construction.
 */
using System;
using ZennoRix.Devices;
using ZennoRix.Tools;
using ZennoRix.Flashers;
using System.Text;
using ResourceStrings;

namespace DeviceFlashing.Transfer
{
	partial class FlashDeviceProtocol:DeviceTransport
	{
		#region Служебные методы

		private CRCTool checksums;

		public FlashDeviceProtocol()
		{
			InitializeTransport(this);
			checksums = new CRCTool();
			// BuildWritePacket depends on this checksum variant being selected before any packet
			// is built.
			checksums.Init(CRCTool.CRCCode.CRC16_CCITT_1);
		}

		private byte[] BuildRequest(BlockMode cmd)
		{
			return new byte[] { (byte)cmd, 0, 0, 0 };
		}

		public override byte[] BuildStartRequest(DevDescr device)
		{
			return BuildRequest(BlockMode.CMD_EXIT);
		}

		public override byte[] BuildResetRequest(DevDescr device)
		{
			return BuildRequest(BlockMode.CMD_ERASE);
		}

		public byte[] CreateVersionRequest(DevDescr device)
		{
			return BuildRequest(BlockMode.CMD_VERSION);
		}
		
		public override byte[] BuildWritePacket(DevDescr device, byte[] data, uint offset, int size, bool last_pkt)
		{
			// Layout is the word 2 at 0, the offset at 4, the checksum at 8 and the payload at 12.
			// For example, offset 0x1000 and size 256 give 268 bytes holding data[0x1000..0x10FF].
			// If offset+size exceeds data.Length, the copy throws.
			byte[] buf = new byte[12 + size];
			Convertor.UInt32ToArray(2, buf, 0);
			Convertor.UInt32ToArray(offset, buf, 4);
			Array.Copy(data, offset, buf, 12, size);

			uint crc = (uint)checksums.crctablefast(buf, 12, size);

			// The top bit marks the last packet, so a checksum already using bit 31 would be
			// indistinguishable from the flag.
			if(last_pkt)
			crc |= 0x80000000;
			Convertor.UInt32ToArray(crc, buf, 8);
			return buf;
		}

		public override object ParseResponse(DevDescr device, BlockMode cmd, byte[] response)
		{
			// Any length other than 16 is read as version text; a version that resolves to VerInt
			// 0 throws.
			if (response.Length != 16)
			{
				string text = Encoding.ASCII.GetString(response, 0, response.Length);
				ResultVersion version = new ResultVersion();
				version.version = FlashVer.Find(text);
				if (version.version.VerInt == 0)
					throw new FlasherException(ResolveText(2096) + text + ResolveText(2188));
				return version;
			}

			BlockMode answer_cmd = (BlockMode)Convertor.ToUInt32(response, 0);
			FlashResult flash_result = (FlashResult)Convertor.ToUInt32(response, 4);
			uint answer = Convertor.ToUInt32(response, 8);

			// A reply to a different command is returned as a result value rather than thrown.
			if (answer_cmd != cmd)
				return FlashResult.FLASH_WRONG_ANSWER;

			if (flash_result != FlashResult.FLASH_OK)
				throw new FlasherException(ResolveText(1956) + answer_cmd + ResolveText(2008) + flash_result + ResolveText(2016) + answer + ResolveText(1232));

			// A valid 16-byte reply to any other command, CMD_VERSION included, reaches the final
			// throw.
			switch (answer_cmd)
			{
				case BlockMode.CMD_ERASE:
				case BlockMode.CMD_EXIT:
					return null;
				case BlockMode.CMD_PROG:
					ResultWrite result = new ResultWrite();
					result.next_offset = Convertor.ToUInt32(response, 12);
					return result;
			}
			throw new FlasherException(ResolveText(2022));
		}

		private static string ResolveText(int id)
		{
			return Converter.GetResource(id);
		}

		#endregion
	}
}
