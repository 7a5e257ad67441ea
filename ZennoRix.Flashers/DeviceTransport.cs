using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
	/// <summary>
	/// Commands of the version 2 protocol, a 4-byte word at the start of each frame and reply. A
	/// version 3 frame carries its FlashCommand byte where the flasher reads it as a BlockMode, so
	/// the values match. SPLIT is the erase, whose reply comes slowly.
	/// </summary>
	public enum BlockMode : uint
	{
		CMD_ERASE = 1,
		CMD_PROG = 2,
		CMD_EXIT = 3,
		CMD_VERSION = 4,
		SPLIT = CMD_ERASE
	}

	/// <summary>Commands of the version 3 protocol (byte 6 of a frame, byte 5 of a reply).</summary>
	public enum FlashCommand : byte
	{
		Reset = 1,
		Write = 2,
		Start = 3,
		Version = 4
	}

	/// <summary>Status byte of a version 3 reply; Detailed means the device holds more about the fault.</summary>
	public enum ResponseStatus : byte
	{
		Ok = 0,
		Error = 1,
		Detailed = 2
	}

	/// <summary>
	/// Outcome of a flash step; NULL (0) is success. FLASH_OK is the status a version 2 device
	/// sends for a command it carried out.
	/// </summary>
	public enum FlashResult : uint
	{
		NULL = 0,
		FLASH_OK = 0,
		FLASH_WRONG_ANSWER = 1,
		UNKNOWN_ERROR,
		TIMEOUT,
		UART_TIMEOUT,
		REBOOT,
		WrongDevice,
		WrongCommand
	}

	/// <summary>Builds the frames of one bootloader protocol and reads its replies.</summary>
	public abstract class DeviceTransport
	{
		/// <summary>The transports keep no shared state; there is nothing to set up here.</summary>
		protected void InitializeTransport(DeviceTransport transport)
		{
		}

		public abstract byte[] BuildResetRequest(DevDescr device);
		public abstract byte[] BuildStartRequest(DevDescr device);
		public abstract byte[] BuildWritePacket(DevDescr device, byte[] data, uint offset, int size, bool last);
		/// <summary>A FlashResult for a reply to report, a ResultWrite/ResultVersion, or null.</summary>
		public abstract object ParseResponse(DevDescr device, BlockMode cmd, byte[] response);
	}
}
