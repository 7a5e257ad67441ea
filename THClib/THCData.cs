/*
 * Decodes a binary THC measurement packet into typed fields. The constructor reads little-endian
 * 32-bit words at byte offsets 4, 8, 12 and 16 through GetLongValue, splits the flag word into
 * single bits, and turns the voltage word into volts with the fixed-point helpers.
 */
namespace ZennoRix.THC
{
    public class THCData
    {
        public THCData(byte[] packet)
        {
            // The packet must hold at least 16 bytes, because the voltage word ends at offset 15.
            Voltage = ConvertInternalToDouble(GetLongValue(packet, 12));
            uint flags;
            flags = GetLongValue(packet, 8);
            // The low 12 bits go to raw, and bits 12 to 18 become the flags below; for example,
            // flags 0x1000 sets only MovementEnabled.
            raw = flags & 0xFFFu;
            MovementEnabled = (flags & 1 << 12) != 0;
            RegulationEnabled = (flags & 1 << 13) != 0;
            ArcOK = (flags & 1 << 15) != 0;
            TorchOn = (flags & 1 << 14) != 0;
            MoveUP = (flags & 1 << 16) != 0;
            MoveDOWN = (flags & 1 << 17) != 0;
            PierceOver = (flags & 1 << 18) != 0;
            Time = GetLongValue(packet, 4);
            // A packet no longer than cMeasurementPackSize carries no current word, so all three
            // current fields are zeroed; a longer packet must hold at least 20 bytes.
            if (packet.Length <= THCConstants.cMeasurementPackSize) {
                Current = CurrentMaxRAW = CurrentMinRAW = 0;
                return;
                }
            uint currentWord = GetLongValue(packet, 16);
            // The word packs min, max and Current as 12, 12 and 8 bits; for example, 0x7F123456
            // gives min 0x456, max 0x123 and Current 0x7F.
            CurrentMinRAW = currentWord & 0x0FFFu;
            CurrentMaxRAW = (currentWord>>12) & 0x0FFFu;
            Current = (currentWord>>24) & 0xFF;
        }

        private uint GetLongValue(byte[] data, int i)
        {
            // Bytes 34 12 00 00 give 0x1234.
            return data[i] + ((uint)data[i + 1] << 8) + ((uint)data[i + 2] << 16) + ((uint)data[i + 3] << 24);
        }
        public static double ConvertInternalToDouble(uint value)
        {
            const int one = 1 << THCConstants.cTHCADCVoltSift;
            // Fixed point with cTHCADCVoltSift fractional bits, so a value of 3 shifted left by
            // that count gives 3.0 volts.
            return ((double)value / one);
        }
        public static double ConvertInternalOldToDouble(ushort value)
        {
            const int one = 1 << THCConstants.cTHCADCVoltSift_old;
            return ((double)value / one);
        }
        public static uint ConvertDoubleToInternal(double value)
        {
            const int one = (1<<THCConstants.cTHCADCVoltSift);
            // The cast truncates toward zero, so a round trip through ConvertInternalToDouble can
            // lose a fraction.
            return ((uint)(value * one));
        }
        public uint raw;
        public double Voltage;
        public uint Time;
        public bool MovementEnabled;
        public bool RegulationEnabled;
        public bool PierceOver;
        public bool TorchOn;
        public bool ArcOK;
        public bool MoveUP;
        public bool MoveDOWN;
        public uint CurrentMinRAW;
        public uint CurrentMaxRAW;
        public uint Current;
    }
}
