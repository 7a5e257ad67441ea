/*
 * Exercises the low-level links: UDP against a loopback UdpClient peer, the FTDI link against one
 * end of a PtyPair whose other end the test reads and writes as plain files, and USB opening with
 * no device present. Each UDP packet passes through Checker, so requests reach the peer with a
 * leading 0xA5 and replies count only when they carry it. Answer runs the peer's single
 * receive-and-reply on a pool thread, and it is started before the client sends so the request
 * finds a listener. The DiscoveryUDP collection keeps xUnit from running these tests in parallel
 * with DalroRaTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Tests.Support;
using Xunit;
using ZennoRix.Communication;

namespace Tests
{
    [Collection("DiscoveryUDP")]
    public class CommunicationTests
    {
        /// <summary>Prefixes 0xA5 to what goes out; takes only replies that start with it.</summary>
        private class Checker : IPacketChecker
        {
            /// <summary>
            /// Concat builds a new array, so a request of {1} goes out as {0xA5, 1}.
            /// </summary>
            public byte[] prepare(byte[] a_packet) { return new byte[] { 0xA5 }.Concat(a_packet).ToArray(); }
            /// <summary>
            /// A reply such as {0x5A, 1} yields null here, which send_and_read surfaces as
            /// CommInvalidAnswerException in the theory below.
            /// </summary>
            public byte[] parse(byte[] a_packet) { return a_packet[0] == 0xA5 ? a_packet.Skip(1).ToArray() : null; }
        }

        private static CommUDP OpenUdp(UdpClient peer)
        {
            var udp = new CommUDP();
            // The peer is bound to port 0, so its real port is read back from the socket and the
            // client is aimed at it.
            Assert.True(udp.open("127.0.0.1", (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port));
            // This bounds how long a read waits; the no-reply case depends on it to end in
            // CommTimeoutException instead of blocking.
            udp.set_read_timeout(300);
            udp.set_pack_checker(new Checker());
            return udp;
        }

        /// <summary>The peer answers the next request with the reply, and returns the request.</summary>
        private static Task<byte[]> Answer(UdpClient peer, byte[] reply)
        {
            return Task.Run(() =>
            {
                IPEndPoint from = null;
                // Receive fills in the sender's endpoint, so the reply goes back to the client's
                // own socket; with a null reply the peer reads the request and stays silent.
                byte[] request = peer.Receive(ref from);
                if (reply != null) peer.Send(reply, reply.Length, from);
                return request;
            });
        }

        [Fact]
        public async Task UdpFlushesStaleRepliesAndExchangesThroughTheChecker()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                CommUDP udp = OpenUdp(peer);
                // The plain send never reads its reply, so {0xA5, 9} is left waiting at the
                // client; the sleep lets it land, and flush must drop it or send_and_read would
                // return {9} instead of {7, 8}.
                Task<byte[]> stale = Answer(peer, new byte[] { 0xA5, 9 });
                udp.send(new byte[] { 1 });
                Assert.Equal(new byte[] { 0xA5, 1 }, await stale);
                Thread.Sleep(100);
                udp.flush();
                Task<byte[]> request = Answer(peer, new byte[] { 0xA5, 7, 8 });
                // The reply {0xA5, 7, 8} loses its prefix on the way in, while the peer sees the
                // request as {0xA5, 2, 3}.
                Assert.Equal(new byte[] { 7, 8 }, udp.send_and_read(new byte[] { 2, 3 }));
                Assert.Equal(new byte[] { 0xA5, 2, 3 }, await request);
                udp.close();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UdpRejectedReplyIsInvalidAnswerAndNoReplyIsTimeout(bool reply)
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                CommUDP udp = OpenUdp(peer);
                // The task is not awaited; in the silent case the peer still consumes the request,
                // so the client's read runs into its timeout.
                Answer(peer, reply ? new byte[] { 0x5A, 1 } : null);
                if (reply)
                    Assert.Throws<CommInvalidAnswerException>(() => udp.send_and_read(new byte[] { 1 }));
                else
                    Assert.Throws<CommTimeoutException>(() => udp.send_and_read(new byte[] { 1 }));
                udp.close();
            }
        }

        [Fact]
        public void FtdiListsOpensSendsReadsWholePacketsAndFlushes()
        {
            using (var pty = new PtyPair())
            {
                string a = pty.A, b = pty.B;
                // One entry with fields joined by '|': GetPorts returns only its first field, and
                // the last field is the host end of the pty.
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "ZR0001|Controller|" + a);
                var ftdi = new CommFTDI();
                Assert.Equal(new[] { "ZR0001" }, ftdi.GetPorts());
                Assert.False(new CommFTDI().open("ZR9999"));
                Assert.True(ftdi.open("ZR0001"));
                // Both far-end streams use a one-byte buffer, so bytes move to and from the pty at
                // once instead of sitting in FileStream's buffer.
                using (var farIn = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                using (var farOut = new FileStream(b, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    ftdi.send(new byte[] { 1, 2, 3 });
                    var got = new byte[3];
                    // Read may return fewer bytes than asked for, so the loop continues until all
                    // 3 are in.
                    for (int n = 0; n < 3; ) n += farIn.Read(got, n, 3 - n);
                    Assert.Equal(new byte[] { 1, 2, 3 }, got);

                    // Two threads sending at once: every packet arrives as its own sender wrote it.
                    var far = Task.Run(() => { var all = new byte[6400]; for (int n = 0; n < all.Length; ) n += farIn.Read(all, n, all.Length - n); return all; });
                    var senders = new[] { 1, 2 }.Select(v => new Thread(() => { for (int i = 0; i < 100; i++) ftdi.send(Enumerable.Repeat((byte)v, 32).ToArray()); })).ToList();
                    senders.ForEach(t => t.Start());
                    senders.ForEach(t => t.Join());
                    // Each thread sends 100 packets of 32 copies of its own value, 6400 bytes in
                    // all; cutting the stream into 200 chunks of 32 with one distinct value each
                    // shows no two sends interleaved, and 100 chunks of 1 shows none was lost.
                    var packets = Enumerable.Range(0, 200).Select(i => far.Result.Skip(i * 32).Take(32).Distinct().ToArray()).ToList();
                    Assert.All(packets, p => Assert.Single(p));
                    Assert.Equal(100, packets.Count(p => p[0] == 1));

                    farOut.Write(new byte[] { 4, 5 }, 0, 2);
                    farOut.Flush();
                    Thread.Sleep(200);
                    // Only 2 bytes are waiting, so read(4) returns null instead of a partial
                    // packet.
                    Assert.Null(ftdi.read(4));
                    farOut.Write(new byte[] { 6, 7, 8 }, 0, 3);
                    farOut.Flush();
                    Thread.Sleep(200);
                    // With 5 bytes waiting, the parameterless read returns {4, 5, 6, 7}; byte 8 is
                    // still pending, and flush must discard it so read(1) finds nothing.
                    Assert.Equal(new byte[] { 4, 5, 6, 7 }, ftdi.read());

                    ftdi.flush();
                    Assert.Null(ftdi.read(1));
                }
                ftdi.close();
                // Once closed, the link refuses flush with CommClosedException.
                Assert.Throws<CommClosedException>(() => ftdi.flush());
            }
        }

        [Fact]
        public void UsbOpenWithoutDeviceFails()
        {
            // A vendor id, product id and serial that match nothing make open return false instead
            // of throwing.
            Assert.False(new CommUSB().open(0x0483, 0x5740, "none"));
        }
    }
}
