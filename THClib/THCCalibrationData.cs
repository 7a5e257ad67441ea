/*
 * Parses a calibration packet that has a 16-bit point count at byte 8, 16-bit flags at byte 10 and
 * entries from byte 12. With the extended flag set, each entry is two 32-bit fields; otherwise
 * each entry is two 16-bit fields. The value half of each entry goes through the matching THCData
 * conversion. A count larger than the payload can hold leaves count at zero and both arrays null.
 */
namespace ZennoRix.THC
{
    public class THCCalibrationData
    {
        public uint count;
        public uint[] rawpoints;
        public double[] results;

        public THCCalibrationData(byte[] packet)
        {
            int entriesOffset = 12;
            int headerOffset = 8;
            // The packet must hold at least 12 bytes, or these header reads index past its end.
            count = ReadUInt16(packet, headerOffset);
            int flags = ReadUInt16(packet, headerOffset + 2);
            int entrySize = ((flags & THCConstants.cFlagCalExtended) != 0) ? 8 : 4;
            // Integer division counts only whole entries: a 36-byte extended packet fits (36 − 12)
            // / 8 = 3 entries, so a count of 3 passes and a count of 4 is rejected.
            if (count <= (packet.Length - entriesOffset) / entrySize)
            {
                results = new double[(int)count];
                rawpoints = new uint[(int)count];
                for (int i = 0; i < count; i++)
                {
                    if ((flags & THCConstants.cFlagCalExtended) != 0)
                    {
                        rawpoints[i] = ReadUInt32(packet, entriesOffset + i * 8);
                        results[i] = THCData.ConvertInternalToDouble(ReadUInt32(packet, entriesOffset + i * 8 + 4));
                    }
                    else
                    {
                        rawpoints[i] = ReadUInt16(packet, entriesOffset + i * 4);
                        results[i] = THCData.ConvertInternalOldToDouble(ReadUInt16(packet, entriesOffset + i * 4 + 2));
                    }
                }
            }
            else
            {
                count = 0u;
                rawpoints = null;
                results = null;
            }
        }

        private uint ReadUInt32(byte[] data, int offset)
        {
            // Reads little-endian: the byte at offset is the lowest.
            return data[offset] + ((uint)data[offset + 1] << 8) + ((uint)data[offset + 2] << 16) + ((uint)data[offset + 3] << 24);
        }

        private ushort ReadUInt16(byte[] data, int offset)
        {
            // Reads the low byte first, so bytes 0x34 then 0x12 give 0x1234.
            return (ushort)(data[offset] + (data[offset + 1] << 8));
        }
    }
}
