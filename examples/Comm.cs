// Verb "comm": one UDP exchange through CommUDP with a peer on loopback that echoes what it gets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.Communication;

namespace Examples
{
    public class Comm : IExample
    {
        public int Run(string[] args)
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The peer echoes a single datagram back to its sender; as a background thread it
                // cannot keep the process alive if nothing arrives.
                new Thread(() =>
                {
                    IPEndPoint from = null;
                    byte[] p = peer.Receive(ref from);
                    peer.Send(p, p.Length, from);
                }) { IsBackground = true }.Start();
                var udp = new CommUDP();
                // The peer was bound to port 0, so the system chose a free port, read here from
                // its local endpoint.
                udp.open("127.0.0.1", (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port);
                // The one-second timeout bounds the wait for the echo.
                udp.set_read_timeout(1000);
                byte[] reply = udp.send_and_read(new byte[] { 1, 2, 3 });
                Console.WriteLine("sent 01-02-03 to " + peer.Client.LocalEndPoint + ", reply " + BitConverter.ToString(reply));
                udp.close();
            }
            return 0;
        }
    }
}
