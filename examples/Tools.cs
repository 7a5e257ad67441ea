// Verb "tools": Convertor's byte and IP conversions and the CRCs of CRCTool.
using System;
using System.Text;
using ZennoRix.Tools;

namespace Examples
{
    public class Tools : IExample
    {
        public int Run(string[] args)
        {
            var bytes = new byte[4];
            // Writes the word into bytes 0 to 3; the hex dump shows the byte order Convertor uses,
            // and ToUInt32 reads it back for comparison.
            Convertor.UInt32ToArray(0x12345678, bytes, 0);
            Console.WriteLine("0x12345678 -> " + BitConverter.ToString(bytes) + " -> 0x" + Convertor.ToUInt32(bytes, 0).ToString("X8"));
            uint ip = Convertor.StringToUIntIp("10.77.0.2");
            Console.WriteLine("10.77.0.2 -> 0x" + ip.ToString("X8") + " -> " + Convertor.UIntIPToString(ip));
            // With no argument, the CRCs are taken over the ASCII digits 123456789.
            byte[] data = Encoding.ASCII.GetBytes(args.Length > 0 ? args[0] : "123456789");
            var crc = new CRCTool();
            foreach (CRCTool.CRCCode code in Enum.GetValues(typeof(CRCTool.CRCCode)))
            {
                // One CRCTool is reused, re-initialised for each code the enum lists; each result
                // prints in hex without padding.
                crc.Init(code);
                Console.WriteLine(code + " of \"" + Encoding.ASCII.GetString(data) + "\" = 0x" + crc.crctablefast(data).ToString("X"));
            }
            return 0;
        }
    }
}
