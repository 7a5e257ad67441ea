// Verb flash FILE: writes the firmware image in FILE to the first device found in bootloader mode
// on the network, printing its progress.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace Examples
{
    public class Flash : IExample
    {
        public int Run(string[] args)
        {
            DevDescr device = DiscoveryUDP.Search().FirstOrDefault(d => d.BLMode);
            if (args.Length < 1 || device == null)
            {
                Console.WriteLine(args.Length < 1 ? "usage: flash FILE" : "no device in bootloader mode found");
                return 1;
            }
            Console.WriteLine("flashing {0}", device);
            IFlasher flasher = new FlasherFactory().CreateFlasher(device);
            var done = new ManualResetEvent(false);
            bool ok = false;
            flasher.OnProgress += (total, left) => Console.WriteLine("{0} of {1} bytes left", left, total);
            flasher.OnCompeleted += (d, success, message) => { ok = success; Console.WriteLine(success ? "done" : "failed: " + message); done.Set(); };
            flasher.Program(File.ReadAllBytes(args[0]));
            return done.WaitOne(60000) && ok ? 0 : 1;
        }
    }
}
