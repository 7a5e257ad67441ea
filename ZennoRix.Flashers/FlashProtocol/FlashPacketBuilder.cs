/*
 * Builds framed requests for a device flashing protocol and decodes the device's replies. Each
 * outgoing frame starts with the device serial and type, a 16-bit length and a command byte. It
 * ends with two checksum bytes from the CRC tool that the constructor sets up. Start, reset and
 * version requests are fixed 10-byte frames, while write frames carry a slice of the image with
 * its offset and a last-block flag. ParseResponse checks a reply against the target device and the
 * command sent, turns error statuses into exceptions, and returns a typed result for writes and
 * version queries.
 */
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;
using System;
using ResourceStrings;

namespace FlashProtocol
{
    internal partial class FlashPacketBuilder : DeviceTransport
    {
        /// <summary>
        /// One CRC tool is shared by every builder method; the constructor initialises it with the
        /// LTC_32 code before any frame can be built.
        /// </summary>
        private CRCTool crcTool;

        public FlashPacketBuilder()
        {
            crcTool = new CRCTool();
            crcTool.Init(CRCTool.CRCCode.LTC_32);
        }

        /// <summary>
        /// Frame layout: the serial goes from index 0, then the type at index 3 replaces that byte.
        /// The length 8 goes at index 4 and the command at 6; byte 7 stays zero. The checksum's two
        /// low bytes go at 8 and 9, least significant first.
        /// </summary>
        private byte[] BuildRequest(FlashCommand command, DevDescr device)
        {
            byte[] packet = new byte[10];
            Convertor.UInt32ToArray(device.Serial, packet, 0);
            packet[3] = (byte)device.Type;
            Convertor.UInt16ToArray(8, packet, 4);
            packet[6] = (byte)command;
            // The checksum covers only the first 8 bytes, so the checksum bytes themselves are
            // excluded.
            ulong crc = crcTool.crctablefast(packet, 8);
            packet[8] = (byte)crc;
            packet[9] = (byte)(crc >> 8);
            return packet;
        }

        public override byte[] BuildStartRequest(DevDescr device)
        {
            return BuildRequest(FlashCommand.Start, device);
        }

        public override byte[] BuildResetRequest(DevDescr device)
        {
            return BuildRequest(FlashCommand.Reset, device);
        }

        public byte[] BuildVersionRequest(DevDescr device)
        {
            return BuildRequest(FlashCommand.Version, device);
        }

        /// <summary>
        /// For size 256, length is 268 and the packet is 270 bytes: data at 12..267 and checksum at
        /// 268..269. The length field counts header and data but not the checksum.
        /// </summary>
        public override byte[] BuildWritePacket(DevDescr device, byte[] data, uint offset, int size, bool isLast)
        {
            ushort length = (ushort)(size + 12);
            byte[] packet = new byte[length + 2];
            Convertor.UInt32ToArray(device.Serial, packet, 0);
            packet[3] = (byte)device.Type;
            Convertor.UInt16ToArray(length, packet, 4);
            packet[6] = (byte)FlashCommand.Write;
            Convertor.UInt32ToArray(offset, packet, 8);
            // Byte 11 is cleared after the offset is written, so it replaces that byte of the
            // offset and holds the last-block flag in bit 0.
            packet[11] = 0;
            if (isLast)
                packet[11] |= 1;
            // The offset also indexes into data, so data is the whole image and offset plus size
            // must not exceed its length.
            Array.Copy(data, offset, packet, 12L, size);
            ulong crc = crcTool.crctablefast(packet, length);
            packet[length] = (byte)crc;
            packet[length + 1] = (byte)(crc >> 8);
            return packet;
        }

        /// <summary>
        /// Forwards by a plain cast, so BlockMode values must equal the matching FlashCommand
        /// values.
        /// </summary>
        public override object ParseResponse(DevDescr device, BlockMode cmd, byte[] response) { return ParseResponse(device, (FlashCommand)cmd, response); }

        public object ParseResponse(DevDescr device, FlashCommand command, byte[] response)
        {
            if (response.Length < 8)
                throw new FlasherException(Converter.GetResource(2194));

            // Only the low 24 bits of the serial are compared, because byte 3 carries the device
            // type.
            uint serial = Convertor.ToUInt32(response, 0) & 16777215u;
            DevTypes type = (DevTypes)response[3];
            FlashCommand answeredCommand = (FlashCommand)response[5];
            ResponseStatus status = (ResponseStatus)response[6];
            uint code = response[7];

            // Mismatches return a FlashResult instead of throwing, so callers must check what kind
            // of object comes back.
            if (serial != (device.Serial & 16777215u))
                return FlashResult.WrongDevice;
            if (type != device.Type)
                return FlashResult.WrongDevice;
            if (command != answeredCommand)
                return FlashResult.WrongCommand;

            if (status != ResponseStatus.Ok)
            {
                // A Detailed status gets its own exception type; any other failure status gets a
                // message naming the command, status and code.
                if (status == ResponseStatus.Detailed)
                    throw new Flashing.FlasherDetail();
                throw new FlasherException(string.Concat(new string[]
                {
                    Converter.GetResource(1956),
                    answeredCommand.ToString(),
                    Converter.GetResource(2008),
                    status.ToString(),
                    Converter.GetResource(2016),
                    code.ToString(),
                    Converter.GetResource(1232)
                }));
            }

            // Write and version replies carry four more bytes at index 8.
            if (response.Length < 12 && (answeredCommand == FlashCommand.Write || answeredCommand == FlashCommand.Version))
                throw new FlasherException(Converter.GetResource(2194));

            switch (answeredCommand)
            {
                case FlashCommand.Reset:
                case FlashCommand.Start:
                    return null;
                case FlashCommand.Write:
                    return new ResultWrite()
                    {
                        next_offset = Convertor.ToUInt32(response, 8)
                    };
                case FlashCommand.Version:
                    return new ResultVersion()
                    {
                        version = new FlashVer(Convertor.ToUInt32(response, 8))
                    };
                // Any other command echoed back with an Ok status is rejected.
                default:
                    throw new FlasherException(Converter.GetResource(2022));
            }
        }
    }
}
