// Verb controller: lists the controllers, connects to the first one, prints its state, jogs axis X
// for a moment and stops it. (Connecting starts the device log: Logs/ in the current directory.)
using System;
using System.Linq;
using System.Threading;
using DalroRa;
using ZennoRix.Devices;

namespace Examples
{
    public class Controller : IExample
    {
        public int Run(string[] args)
        {
            DevCtl dc = new DevCtl("1.0", null);
            DevDescr[] found = dc.GetPorts(DevFamily.Undefined);
            foreach (DevDescr d in found)
                Console.WriteLine("found {0}", d);
            DevDescr dev = found.FirstOrDefault(d => !d.BLMode);
            if (dev == null || !Connect(dc, dev))
            {
                Console.WriteLine("no controller to connect to");
                return 1;
            }
            Print(dc.State);
            dc.JogStart(0, 2000);
            Thread.Sleep(300);
            Update(dc, s => s.AxisState[0] == AxisStates.axisJogging);
            Print(dc.State);
            dc.StopAxes(1);
            bool stopped = Update(dc, s => s.AxisState[0] == AxisStates.axisIdle);
            Print(dc.State);
            dc.Disconnect();
            return stopped ? 0 : 1;
        }

        private static bool Connect(DevCtl dc, DevDescr dev)
        {
            dc.SelectDevice(dev);
            if (!dc.Connect())
                return false;
            // the controller answers with its state once it has a command
            dc.Init(50, new uint[0], new uint[0], new uint[0], 0, 0);
            return Update(dc, s => true);
        }

        private static bool Update(DevCtl dc, Func<DevState, bool> until)
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(10))
                if (dc.UpdateState() && dc.State.Valid && until(dc.State))
                    return true;
            return false;
        }

        private static void Print(DevState s)
        {
            Console.WriteLine("job {0}, axes {1}, X={2} Y={3} Z={4}, last packet #{5}, firmware {6}", s.Job,
                string.Join(" ", s.AxisState.Take(3)), s.Position[0], s.Position[1], s.Position[2], s.LastValidPacket, new FlashVer(s.Version));
        }
    }
}
