// Verb discover [PORT]: the controllers on the network (UDP broadcast discovery), then, with a
// serial port given, the device on that port (DiscoveryUART.Search, then the framed SearchBinary).
using System;
using ZennoRix.Devices;

namespace Examples
{
    public class Discover : IExample
    {
        public int Run(string[] args)
        {
            foreach (DevDescr d in DiscoveryUDP.Search())
                Console.WriteLine("udp: {0} {1}", ((IPDevDescr)d).Address, d);
            if (args.Length > 0)
            {
                Console.WriteLine("uart: {0}", (object)DiscoveryUART.Search(DevFamily.Undefined, args[0]) ?? "none");
                Console.WriteLine("binary: {0}", (object)DiscoveryUART.SearchBinary(DevFamily.Undefined, args[0]) ?? "none");
            }
            return 0;
        }
    }
}
