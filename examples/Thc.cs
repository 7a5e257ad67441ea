// Verb thc: finds the torch-height-control unit on the network and prints a few of its data packets.
using System;
using System.Linq;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.THC;

namespace Examples
{
    public class Thc : IExample
    {
        public int Run(string[] args)
        {
            // Takes the first unit whose name starts with OpenTHC_ and that is not in bootloader
            // mode; Name is checked for null first so StartsWith is never called on null.
            IPDevDescr unit = THCControl.DiscoverDevices().FirstOrDefault(d => d.Name != null && d.Name.StartsWith("OpenTHC_") && !d.BLMode);
            if (unit == null)
            {
                Console.WriteLine("no THC unit found");
                return 1;
            }
            Console.WriteLine("found {0} at {1}", unit.Name, unit.Address);
            var thc = new THCControl(false, "");
            int left = 5;
            var done = new ManualResetEvent(false);
            thc.OnReceive += d =>
            {
                // Interlocked keeps the count right if packets arrive on more than one thread;
                // only the first five are printed, and later ones push left below zero and print
                // nothing.
                if (Interlocked.Decrement(ref left) >= 0)
                    Console.WriteLine("t={0} ms  V={1}  raw={2}  torch={3}  arc ok={4}", d.Time, d.Voltage, d.raw, d.TorchOn, d.ArcOK);
                // Once five packets have come, done is set, so WaitOne returns true within its
                // 3-second limit and the exit code is 0.
                if (left <= 0) done.Set();
            };
            thc.Connect(unit.Address);
            bool ok = done.WaitOne(3000);
            // Runs whether or not five packets arrived, so a timeout still closes the connection.
            thc.Disconnect();
            return ok ? 0 : 1;
        }
    }
}
