// Host stand-in's command line: mono Mach3Host.exe COMMAND... runs the plug-in's entry points in
// order and prints what the host would see after each (the plug-in's log messages, the device
// state). Commands: connect | home AXIS | stopjog AXIS | code N | update N (N periodic calls,
// 50 ms apart) | spindle SPEED (the S word: the spindle runs when SPEED is not 0) | load FILE |
// disconnect.
using System;
using System.Threading;
using ZennoRix.Devices;

namespace Mach3Host
{
    public static unsafe class Program
    {
        public static int Main(string[] args)
        {
            using (PluginHost host = new PluginHost())
            {
                DevDescr dev = host.Select();
                Console.WriteLine("device: " + (dev == null ? "none" : dev.ToString()));
                for (int n = 0; n < args.Length; n++)
                {
                    string cmd = args[n];
                    switch (cmd)
                    {
                        case "connect": host.Controller.Connect(); break;
                        case "home": cmd += " " + args[++n]; host.Controller.HomeAxis(short.Parse(args[n])); break;
                        case "stopjog": cmd += " " + args[++n]; host.Controller.StopJog(short.Parse(args[n])); break;
                        case "code": cmd += " " + args[++n]; host.Controller.HandleControlCode(int.Parse(args[n])); break;
                        case "spindle":
                            cmd += " " + args[++n];
                            host.Common->SpindleSpeed = double.Parse(args[n], System.Globalization.CultureInfo.InvariantCulture);
                            host.Common->Spindle = host.Common->SpindleSpeed != 0 ? 1 : 0;
                            break;
                        case "load": cmd += " " + args[++n]; host.Load(args[n]); break;
                        case "disconnect": host.Controller.Disconnect(); break;
                        case "update":
                            cmd += " " + args[++n];
                            for (int k = int.Parse(args[n]); k > 0; k--)
                            {
                                host.Controller.Update();
                                Thread.Sleep(50);
                            }
                            break;
                        default:
                            Console.Error.WriteLine("unknown command " + cmd);
                            return 2;
                    }
                    Console.WriteLine("> " + cmd);
                    foreach (string m in host.NewMessages())
                        Console.WriteLine("log: " + m);
                    var s = host.Device.State;
                    Console.WriteLine(s == null || !s.Valid ? "state: none" : string.Format("state: {0}, axes {1}, position {2}",
                        s.Job, string.Join(" ", s.AxisState), string.Join(" ", s.Position)));
                }
            }
            return 0;
        }
    }
}
