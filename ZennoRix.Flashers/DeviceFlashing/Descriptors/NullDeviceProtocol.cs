/*
 * A transport whose request builders all return null and whose response parser also returns null,
 * so no bytes are produced and no reply is interpreted; the constructor registers it like any
 * other transport.
 */
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;
namespace DeviceFlashing.Descriptors
{
	partial class NullDeviceProtocol : DeviceTransport
	{
		public override byte[] BuildStartRequest(DevDescr device)
		{
			return null;
		}
		public override byte[] BuildResetRequest(DevDescr device)
		{
			return null;
		}
		public byte[] CreateVersionRequest(DevDescr device)
		{
			return null;
		}
		public override byte[] BuildWritePacket(DevDescr device, byte[] data, uint offset, int size, bool last_pkt)
		{
			return null;
		}
		public override object ParseResponse(DevDescr device, BlockMode cmd, byte[] response)
		{
			return null;
		}
		public NullDeviceProtocol()
		{
			InitializeTransport(this);
		}
	}
}
