/*
 * Accepts a received packet only if it comes from the described device, while prepare passes
 * outgoing packets through unchanged.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Tools;
namespace Devices.Packets {
    class DevicePacketChecker : IPacketChecker {
        DevDescr descriptor = null;
        public DevicePacketChecker(DevDescr device) {
            descriptor = device;
        }
        public byte[] prepare(byte[] packet) {
            return packet;
        }
        public byte[] parse(byte[] packet) {
            DevTypes type = default(DevTypes);
            // A packet under 8 bytes yields null, and byte 3 holds the device type.
            if (packet.Length >= 8) type = (DevTypes)packet[3]; else return null;
            // Only the low 24 bits of the value read at offset 0 must match the serial.
            if (type != descriptor.Type) return null; else if ((Convertor.ToUInt32(packet, 0) & 0x00FFFFFF) != (descriptor.Serial & 0x00FFFFFF)) return null;
            return packet;
        }
    }
}
