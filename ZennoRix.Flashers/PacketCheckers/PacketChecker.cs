/*
 * Passes packets through unchanged when preparing; when parsing, any packet shorter than 8 bytes
 * is rejected with null.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;

namespace PacketCheckers {
	internal class PacketChecker : IPacketChecker {

		private object deviceDescription;

		static PacketChecker() {
			Host.Bootstrapper.LoadLibrary();
		}

		public PacketChecker(DevDescr description) {
			deviceDescription = description;
		}

		public byte[] prepare(byte[] packet) {
			return packet;
		}

		public byte[] parse(byte[] packet) {
			if (packet.Length < 8) {
				return null;
			}
			return packet;
		}
	}
}
