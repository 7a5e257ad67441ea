// Device stand-in: plays the devices that the suite talks to (serial devices, UDP controllers,
// the THC unit, bootloaders). Start: mono DeviceStandIn.exe KIND [ARGS...], where KIND names one
// class implementing IStandIn. Each prints "ready" once it listens, then one line for each thing
// it receives or does, which tests read; it runs until killed or its input closes.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceStandIn
{
    public interface IStandIn
    {
        void Run(string[] args);
    }

    public static class Program
    {
        private static readonly object outLock = new object();

        /// <summary>Writes one line to stdout for the test that started this stand-in.</summary>
        public static void Say(string format, params object[] args)
        {
            lock (outLock)
            {
                Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
                Console.Out.Flush();
            }
        }

        /// <summary>One stream for each direction: Mono's FileStream writes back read bytes on a tty opened for both.</summary>
        public static FileStream OpenTty(string tty, FileAccess access)
        {
            return new FileStream(tty, FileMode.Open, access, FileShare.ReadWrite, 1);
        }

        public static int Main(string[] args)
        {
            Type kind = typeof(Program).Assembly.GetTypes().FirstOrDefault(t => typeof(IStandIn).IsAssignableFrom(t)
                && !t.IsInterface && args.Length > 0 && string.Equals(t.Name, args[0], StringComparison.OrdinalIgnoreCase));
            if (kind == null)
            {
                Console.Error.WriteLine("usage: DeviceStandIn KIND [ARGS...]; kinds: " + string.Join(", ",
                    typeof(Program).Assembly.GetTypes().Where(t => typeof(IStandIn).IsAssignableFrom(t) && !t.IsInterface).Select(t => t.Name)));
                return 2;
            }
            // The stand-in ends when the test that started it closes its input.
            new Thread(() => { while (Console.In.ReadLine() != null) { } Environment.Exit(0); }) { IsBackground = true }.Start();
            ((IStandIn)Activator.CreateInstance(kind)).Run(args.Skip(1).ToArray());
            return 0;
        }
    }
}
