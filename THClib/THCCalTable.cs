/*
 * Builds a calibration table that maps raw readings to voltages held in the internal format. It
 * serializes the table as a four-byte header, holding the point count and the extended flag,
 * followed by eight bytes per point, with the raw value first and the voltage second.
 */
using ZennoRix.Tools;
using System.Collections.Generic;

namespace ZennoRix.THC
{
    public class THCCalTable
    {
        private Dictionary<uint, uint> calibrationPoints;

        public THCCalTable()
        {
            Flush();
        }

        public void Flush()
        {
            calibrationPoints = new Dictionary<uint, uint>();
        }

        public void AddData(int a_raw_data, double a_voltage)
        {
            // Dictionary.Add throws on a repeated raw value, and a negative raw value wraps when
            // cast, so -1 is stored as 4294967295.
            calibrationPoints.Add((uint)a_raw_data, THCData.ConvertDoubleToInternal(a_voltage));
        }

        public byte[] GetPacketData()
        {
            // Three points give 4 + 3 × 8 = 28 bytes.
            byte[] result = new byte[calibrationPoints.Count * 8 + 4];
            Convertor.UInt16ToArray((ushort)calibrationPoints.Count, result, 0);
            Convertor.UInt16ToArray(THCConstants.cFlagCalExtended, result, 2);
            int offset = 4;
            foreach (uint rawPoint in calibrationPoints.Keys)
            {
                uint value = calibrationPoints[rawPoint];
                Convertor.UInt32ToArray(rawPoint, result, offset);
                Convertor.UInt32ToArray(value, result, offset + 4);
                offset += 8;
            }
            return result;
        }
    }
}
