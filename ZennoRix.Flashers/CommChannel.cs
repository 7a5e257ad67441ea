using System;

namespace ZennoRix.Flashers
{
	/// <summary>The link a flasher writes its frames to and reads the replies from.</summary>
	public interface CommChannel
	{
		bool Open();
		void Close();
		void Write(byte[] data);
		/// <summary>One reply, waiting up to timeout ms; ChannelException when none comes.</summary>
		byte[] Read(int timeout);
	}

	/// <summary>No reply on the channel in time (or none that passed its checks).</summary>
	public class ChannelException : FlasherException
	{
	}
}
