/*
 * Computes table-driven CRCs of 16 or 32 bits: Init picks width, polynomial, initial value, final
 * XOR and bit order, Setup builds the 256-entry table from them, and crctablefast runs the table
 * over a byte range. CalcCRCITT uses a shared instance fixed to CCITT, so it ignores this
 * instance's choice.
 */
using System;

namespace ZennoRix.Tools
{
    /// <summary>
    /// Table-driven CRC calculator. CRC16 (reflected 0x8005, init 0) is stored low byte first,
    /// CRC16_CCITT_1 (0x1021, init 0xFFFF) high byte first, LTC_32 is the reflected CRC-32; for the
    /// two 16-bit codes the CRC over data followed by its stored CRC is 0.
    /// </summary>
    public class CRCTool
    {
        public enum CRCCode { CRC16, CRC16_CCITT_1, LTC_32 }

        private readonly ulong[] table = new ulong[256];
        private ulong init, xorOut, mask;
        private int width;
        private bool reflected;

        public CRCTool()
        {
            // Every instance starts as CRC16; a later Init rebuilds the table and settings.
            Init(CRCCode.CRC16);
        }

        public void Init(CRCCode code)
        {
            switch (code)
            {
                case CRCCode.CRC16: Setup(16, 0xA001, 0, 0, true); break;
                case CRCCode.CRC16_CCITT_1: Setup(16, 0x1021, 0xFFFF, 0, false); break;
                default: Setup(32, 0xEDB88320, 0xFFFFFFFF, 0xFFFFFFFF, true); break;
            }
        }

        private void Setup(int a_width, ulong poly, ulong a_init, ulong a_xorOut, bool a_reflected)
        {
            width = a_width;
            // Width 16 gives 0xFFFF and width 32 gives 0xFFFFFFFF; the unreflected path needs it
            // because shifting left carries bits past the width.
            mask = (1UL << width) - 1;
            init = a_init;
            xorOut = a_xorOut;
            reflected = a_reflected;
            ulong top = 1UL << (width - 1);
            for (int n = 0; n < 256; n++)
            {
                // Reflected tables take the byte in the low bits and shift right; unreflected ones
                // put it in the top eight bits (n << 8 for 16 bits) and shift left.
                ulong c = reflected ? (ulong)n : (ulong)n << (width - 8);
                for (int b = 0; b < 8; b++)
                    c = reflected ? ((c & 1) != 0 ? (c >> 1) ^ poly : c >> 1)
                                  : ((c & top) != 0 ? (c << 1) ^ poly : c << 1);
                table[n] = c & mask;
            }
        }

        public ulong crctablefast(byte[] data)
        {
            return crctablefast(data, 0, data.Length);
        }

        public ulong crctablefast(byte[] data, int len)
        {
            return crctablefast(data, 0, len);
        }

        public ulong crctablefast(byte[] data, int offset, int len)
        {
            ulong crc = init;
            for (int n = offset; n < offset + len; n++)
                crc = reflected ? (crc >> 8) ^ table[(crc ^ data[n]) & 0xFF]
                                : ((crc << 8) ^ table[((crc >> (width - 8)) ^ data[n]) & 0xFF]) & mask;
            // CRC16 and CCITT finish with XOR 0, the 32-bit code inverts all bits.
            return (crc ^ xorOut) & mask;
        }

        /// <summary>
        /// CRC-CCITT (0x1021, init 0xFFFF) whatever code Init chose.
        /// </summary>
        public ulong CalcCRCITT(byte[] data, int offset, int len)
        {
            return Ccitt.crctablefast(data, offset, len);
        }

        /// <summary>
        /// Built once in the type's static initialisation and then only read.
        /// </summary>
        private static readonly CRCTool Ccitt = Create(CRCCode.CRC16_CCITT_1);

        private static CRCTool Create(CRCCode code)
        {
            CRCTool tool = new CRCTool();
            tool.Init(code);
            return tool;
        }
    }
}
