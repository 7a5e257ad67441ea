// Part of the device stand-in: the UDP side of a networked device. It listens on its own address
// and port and on the port's broadcasts, and answers the controller discovery of DiscoveryUDP
// (request: magic 0x5344525A; reply: magic, id, version, flags with bit 0 = bootloader).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.Tools;

namespace DeviceStandIn
{
    public class UdpDevice
    {
        public const uint DISCOVERY_MAGIC = 0x5344525A;
        public readonly IPAddress Address;
        public readonly int Port;
        private readonly UdpClient own, bcast;

        /// <summary>Called for every datagram but the discovery requests; broadcast tells which socket.</summary>
        public Action<byte[], IPEndPoint, bool> OnDatagram = (d, from, b) => { };

        public UdpDevice(IPAddress address, int port)
        {
            Address = address;
            Port = port;
            own = Open(new IPEndPoint(address, port));
            bcast = Open(new IPEndPoint(IPAddress.Any, port));
        }

        private static UdpClient Open(IPEndPoint ep)
        {
            UdpClient c = new UdpClient();
            c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            c.EnableBroadcast = true;
            c.Client.Bind(ep);
            return c;
        }

        /// <summary>Answers discovery with what the functions give at the time of the request.</summary>
        public void Start(Func<uint> id, Func<uint> version, Func<bool> bootloader)
        {
            foreach (UdpClient c in new[] { own, bcast })
            {
                UdpClient sock = c;
                new Thread(() =>
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] d;
                        try { d = sock.Receive(ref from); } catch (SocketException) { continue; } catch (ObjectDisposedException) { return; }
                        if (d.Length == 4 && Convertor.ToUInt32(d, 0) == DISCOVERY_MAGIC)
                        {
                            byte[] r = new byte[16];
                            Convertor.UInt32ToArray(DISCOVERY_MAGIC, r, 0);
                            Convertor.UInt32ToArray(id(), r, 4);
                            Convertor.UInt32ToArray(version(), r, 8);
                            r[12] = (byte)(bootloader() ? 1 : 0);
                            Send(r, from);
                            Program.Say("discovery from {0}", from.Address);
                        }
                        else
                            OnDatagram(d, from, sock == bcast);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        public void Send(byte[] data, IPEndPoint to)
        {
            own.Send(data, data.Length, to);
        }
    }

    /// <summary>
    /// Kind UdpController ADDRESS ID VERSION [bl]: a controller that only answers discovery
    /// (ID and VERSION in hex; bl: in bootloader mode).
    /// </summary>
    public class UdpController : IStandIn
    {
        public void Run(string[] args)
        {
            uint id = Convert.ToUInt32(args[1], 16), version = Convert.ToUInt32(args[2], 16);
            bool bl = args.Length > 3 && args[3] == "bl";
            new UdpDevice(IPAddress.Parse(args[0]), 5000).Start(() => id, () => version, () => bl);
            Program.Say("ready");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
