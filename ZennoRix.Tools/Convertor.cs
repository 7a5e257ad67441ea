using System;
using System.Net;

namespace ZennoRix.Tools
{
    public class Convertor
    {
        // getting values
        public static uint ToUInt32(byte[] bytes, int index)
        {
            // The byte at index is least significant, so bytes 01 02 03 04 give 0x04030201.
            return ((uint)bytes[index] + ((uint)bytes[index + 1] << 8) +
                ((uint)bytes[index + 2] << 16) + ((uint)bytes[index + 3] << 24));
        }

        public static UInt16 ToUInt16(byte[] bytes, int index)
        {
            return (ushort)((uint)bytes[index] + ((uint)bytes[index + 1] << 8));
        }


        //setting values
        public static void UInt32ToArray(uint aVal, byte[] bytes, int index)
        {
            // Writes the low byte first, mirroring ToUInt32, so writing a value and reading it
            // back returns the same value.
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }

        public static void Int32ToArray(int aVal, byte[] bytes, int index)
        {
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }

        public static void UInt16ToArray(UInt16 aVal, byte[] bytes, int index)
        {
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
        }

        public static void FloatToArray(float aVal, byte[] bytes, int index)
        {
            // BitConverter follows the machine's byte order, so only this writer depends on the
            // platform's endianness.
            Array.Copy(System.BitConverter.GetBytes(aVal), 0, bytes, index, 4);
        }

        // convert methods   
        public static string UIntIPToString(uint ip)
        {
            return ((ip >> 0) & 0xff).ToString() + "." + ((ip >> 8) & 0xff).ToString() + "." +
                ((ip >> 16) & 0xff).ToString() + "." + ((ip >> 24) & 0xff).ToString();
        }

        public static uint StringToUIntIp(string ip)
        {
            try
            {
                return (uint)IPAddress.Parse(ip).Address;
            }
            catch
            {
                return 0;
            }
        }

        public static uint IPAddressToUIntIp(IPAddress ip)
        {
            try
            {
                return (uint)ip.Address;
            }
            catch
            {
                return 0;
            }
        }

        /**
         * Converts a 32bit addr to IPv4 address.
         * long value stores a 32 bit value of IpAddress
         * 
         * Returns 
         * IpAddress or 0.0.0.0 if not able to convert
         */
        public static IPAddress LongToIPAddr(long addr, bool needReverse)
        {
            try
            {
                string ip_str;
                if (needReverse)
                {
                    ip_str = String.Format("{0}.{1}.{2}.{3}", (addr >> 24) & 0xFF, (addr >> 16) & 0xFF, (addr >> 8) & 0xFF, addr & 0xFF);
                }
                else
                {
                    ip_str = String.Format("{3}.{2}.{1}.{0}", (addr >> 24) & 0xFF, (addr >> 16) & 0xFF, (addr >> 8) & 0xFF, addr & 0xFF);
                }

                IPAddress ip = null;
                if (IPAddress.TryParse(ip_str, out ip))
                {
                    return ip;
                }
                else
                {
                    return new IPAddress(0);
                }
            }
            catch
            {
                return new IPAddress(0);
            }
        }

    }
}
