using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
	/// <summary>Progress of a flash: the image size and the bytes still to write.</summary>
	public delegate void FlasherProgress(int total, int left);

	/// <summary>End of a flash: success, or the message of what failed.</summary>
	public delegate void FlasherCompleted(DevDescr device, bool success, string message);

	/// <summary>The flash work that Program runs asynchronously.</summary>
	public delegate bool WriteCallback(byte[] body);

	/// <summary>Writes a firmware image to one device.</summary>
	public interface IFlasher
	{
		/// <summary>Starts writing the image and returns at once; the events report the rest.</summary>
		void Program(byte[] body);
		event FlasherProgress OnProgress;
		event FlasherCompleted OnCompeleted;
	}

	public interface IFlasherFactory
	{
		IFlasher CreateFlasher(DevDescr a_device);
	}
}
