using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.THC;
using ZennoRix.Tools;

namespace Tests
{
    public class ThcTests
    {
        const string Name = "OpenTHC_1.2.3_0000abcd";
        static readonly IPDevDescr Unit = new IPDevDescr(Name, null, null, null, "0000abcd", false);

        static StandIn StartUnit()
        {
            return new StandIn(true, "Thc", "10.77.0.3", "0000abcd", "1.2.3");
        }

        static IPDevDescr Discovered()
        {
            return THCControl.DiscoverDevices().SingleOrDefault(d => d.Name == Name);
        }

        /// <summary>
        /// Polls every 50 ms until get gives a non-null value or ms pass, then returns the last
        /// value, which is null on timeout.
        /// </summary>
        internal static T Until<T>(Func<T> get, int ms = 5000) where T : class
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); ; Thread.Sleep(50))
            {
                T v = get();
                if (v != null || DateTime.Now > end) return v;
            }
        }

        [Fact]
        public void DiscoverDevicesFindsTheUnit()
        {
            using (StartUnit())
            {
                IPDevDescr d = Discovered();
                Assert.NotNull(d);
                Assert.Equal(IPAddress.Parse("10.77.0.3"), d.Address);
                Assert.False(d.BLMode);
            }
        }

        [Fact]
        public void SearchDeviceSkipsTheUnitInBootloaderMode()
        {
            using (StandIn unit = StartUnit())
            {
                // SearchDevice finds the unit while it is out of bootloader. After the bootloader
                // packet it returns null, but DiscoverDevices still lists the unit, with BLMode
                // set.
                IPDevDescr d = THCControl.SearchDevice(Unit);
                Assert.Equal(IPAddress.Parse("10.77.0.3"), d.Address);
                THCControl.SendBootloaderPacket(d);
                Assert.NotNull(unit.WaitFor(l => l == "bootloader on"));
                Assert.Null(THCControl.SearchDevice(Unit));
                // A zero address word: the address is the sender's.
                d = Discovered();
                Assert.True(d.BLMode);
                Assert.Equal(IPAddress.Parse("10.77.0.3"), d.Address);
            }
        }

        [Fact]
        public void ConnectStreamsDataUntilDisconnect()
        {
            using (StandIn unit = StartUnit())
            {
                var c = new THCControl(false, "");
                THCData got = null;
                c.OnReceive += data => got = data;
                c.Connect(Unit);
                Assert.NotNull(unit.WaitFor(l => l.StartsWith("subscribe 10.77.0.1:")));
                Assert.NotNull(Until(() => got));
                Assert.True(c.online);
                Assert.False(got.TorchOn);
                // Disconnect runs on a task with an 8 s limit, so a hang fails the test instead of
                // blocking it.
                Assert.True(Task.Run(() => c.Disconnect()).Wait(8000));
                Assert.NotNull(unit.WaitFor(l => l.StartsWith("unsubscribe")));
                Assert.False(c.online);
            }
        }

        [Fact]
        public void DisconnectEndsWhileTheUnitKeepsStreaming()
        {
            // The test plays the unit on loopback port 32453: it receives the connect request to
            // learn the host's endpoint, then streams a data packet every 5 ms.
            using (var unit = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 32453)))
            {
                var c = new THCControl(false, "");
                c.Connect(IPAddress.Loopback);
                IPEndPoint host = null;
                unit.Receive(ref host);
                // Closing the client at the end makes Send throw, and the catch then ends this
                // loop.
                var streaming = new Thread(() => { try { while (true) { unit.Send(Packet(20, 5u, true), 20, host); Thread.Sleep(5); } } catch { } });
                streaming.Start();
                // Until needs a reference type, so the online flag is mapped to an empty string or
                // to null.
                Assert.NotNull(Until(() => c.online ? "" : null));
                // Disconnect must return within 1 s even while packets keep arriving.
                Assert.True(Task.Run(() => c.Disconnect()).Wait(1000));
                Assert.False(c.online);
                unit.Close();
                streaming.Join();
            }
        }

        [Fact]
        public void VoltageAndControlReachTheUnitAndShowInItsData()
        {
            using (StandIn unit = StartUnit())
            {
                var c = new THCControl(false, "");
                var got = new List<THCData>();
                c.OnReceive += data => { lock (got) got.Add(data); };
                c.Connect(IPAddress.Parse("10.77.0.3"));
                c.SendVoltagePacket(120.5, 150, 2.5, 5);
                // Table 5 reaches the unit as table 1, because the table number is masked with 3:
                // 5 & 3 = 1.
                Assert.NotNull(unit.WaitFor(l => l == "voltage set=120.5 max=150 hyst=2.5 table=1"));
                c.SendControlPacket(true, true, 0, 300, 70000);
                // The pierce time reaches the unit as 4464, the low 16 bits of 70000 (70000 −
                // 65536).
                Assert.NotNull(unit.WaitFor(l => l == "control torch=1 arcok=1 reg=0 fail=300 pierce=4464"));
                // The unit's data then shows the torch on, a voltage of 120.5 and a raw value of
                // 1205, ten times the voltage.
                THCData on = Until(() => { lock (got) return got.FirstOrDefault(d => d.TorchOn); });
                Assert.Equal(120.5, on.Voltage);
                Assert.Equal(1205u, on.raw);
                Assert.True(on.ArcOK && on.RegulationEnabled && !on.MovementEnabled);
                c.Disconnect();
            }
        }

        [Fact]
        public void CalibrationGetBringsTheStoredPointsAndTables()
        {
            using (StandIn unit = StartUnit())
            {
                var c = new THCControl(false, "");
                THCCalibrationData cal = null;
                c.OnCalibrationData += data => cal = data;
                c.Connect(IPAddress.Parse("10.77.0.3"));
                c.SendControlPacket(true, false, 0, 0, 0);
                foreach (double v in new[] { 100.0, 200.0 })
                {
                    c.SendVoltagePacket(v, 250, 1, 0);
                    Assert.NotNull(unit.WaitFor(l => l.StartsWith("voltage set=" + v)));
                    c.SendCalibrationPacket(v - 0.5, 6);   // table 6 is table 2
                    // The process stores raw as ten times the set voltage, so 100 gives 1000 and
                    // 200 gives 2000, each paired with the sent value 99.5 or 199.5.
                    Assert.NotNull(unit.WaitFor(l => l.StartsWith("calibration store table=2 raw=" + v * 10)));
                }
                c.SendCalibrationGetPacket(2);
                Assert.NotNull(Until(() => cal));
                Assert.Equal(new uint[] { 1000, 2000 }, cal.rawpoints);
                Assert.Equal(new[] { 99.5, 199.5 }, cal.results);
                // A flush empties table 2, so the next get reports a count of 0.
                c.SendCalibrationFlushPacket(2);
                Assert.NotNull(unit.WaitFor(l => l == "calibration flush table=2"));
                cal = null;
                c.SendCalibrationGetPacket(2);
                Assert.Equal(0u, Until(() => cal).count);

                // A whole table, as THCCalTable builds it, replaces table 5 & 3.
                var table = new THCCalTable();
                table.AddData(300, 12.25);
                table.AddData(3000, 140.5);
                c.SendCalibrationPacket(table, 5);
                // Both points of the table travel in one packet, which the unit reports as
                // count=2.
                Assert.NotNull(unit.WaitFor(l => l == "calibration table=1 count=2"));
                cal = null;
                c.SendCalibrationGetPacket(1);
                Assert.Equal(new uint[] { 300, 3000 }, Until(() => cal).rawpoints);
                Assert.Equal(new[] { 12.25, 140.5 }, cal.results);
                c.Disconnect();
            }
        }

        [Fact]
        public void ChangeIpAndDefaultsChangeWhatDiscoveryReports()
        {
            using (StandIn unit = StartUnit())
            {
                new THCControl(false, "").SendChangeIPPacket(0xabcd, Convertor.StringToUIntIp("10.77.0.5"), Convertor.StringToUIntIp("255.255.255.0"), 0);
                Assert.NotNull(unit.WaitFor(l => l.StartsWith("change-ip 10.77.0.5")));
                Assert.Equal(IPAddress.Parse("10.77.0.5"), Discovered().Address);
                // The default broadcast resets the unit to the address, mask and gateway asserted
                // below, whatever its current address.
                THCControl.SendIPDefaultBCast();
                Assert.NotNull(unit.WaitFor(l => l == "change-ip 192.168.10.12 mask 255.255.255.0 gw 0.0.0.0"));
                Assert.Equal(IPAddress.Parse("192.168.10.12"), Discovered().Address);
            }
        }

        [Fact]
        public void BackgroundSearchReportsTheUnit()
        {
            using (StartUnit())
            {
                // The target is set before start; found is polled until it gives the unit, and
                // stop then ends the search.
                THCBgndSearch.set_dev_to_search(Unit);
                THCBgndSearch.start();
                IPDevDescr d = Until(() => THCBgndSearch.found());
                THCBgndSearch.stop();
                Assert.Equal(IPAddress.Parse("10.77.0.3"), d.Address);
            }
        }

        [Fact]
        public void LoggerWritesAndRotates()
        {
            var first = new THCLogger("thctest", "first");
            first.AddString("more");
            first.Close();
            // A second logger with the same name moves the first log to thctest.1.log and starts
            // thctest.log with its own first line.
            new THCLogger("thctest", "second").Close();
            string old = File.ReadAllText(Path.Combine("LOG", "thctest.1.log"));
            Assert.Contains("\tfirst", old);
            Assert.Contains("\tmore", old);
            Assert.EndsWith("\tsecond" + Environment.NewLine, File.ReadAllText(Path.Combine("LOG", "thctest.log")));
        }

        [Fact]
        public void LoggingControlWritesItsFirstLine()
        {
            new THCControl(true, "thc first line");
            string log = Path.Combine("LOG", "Logs", "thc++.log");
            Assert.NotNull(Until(() =>
            {
                if (!File.Exists(log)) return null;
                // FileShare.ReadWrite lets this read open the log even while the control may still
                // hold it open for writing.
                using (var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return r.ReadToEnd().Contains("\tthc first line") ? log : null;
            }));
        }

        static object Call(string method, params object[] args)
        {
            // Invokes a private static THCControl method by reflection; any exception the method
            // throws arrives wrapped in TargetInvocationException.
            return typeof(THCControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Theory]
        [InlineData("CreateVoltagePacket", 5u, 1)]
        [InlineData("CreateCalibrationPacketFlush", 2u, 5)]
        [InlineData("CreateCalibrationPacketStore", 6u, 4)]
        [InlineData("CreateCalibrationPacketGet", 7u, 3)]
        public void PacketsMaskTheTableNumberAndChecksumToZero(string method, uint table, byte byte7)
        {
            object[] args = { 1.5, 2.0, 0.5, table };
            int n = typeof(THCControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).GetParameters().Length;
            // Skip(4 - n) keeps the last n arguments, so the table number always goes last, and a
            // method with one parameter gets only the table.
            byte[] p = (byte[])Call("FillChecksum", Call(method, args.Skip(4 - n).ToArray()));
            // Byte 7 must hold the listed value and byte 5 the packet length, and after
            // FillChecksum the bytes must sum to 0 mod 256.
            Assert.Equal(byte7, p[7]);
            Assert.Equal(p.Length, p[5]);
            Assert.Equal(0, p.Sum(b => b) & 0xFF);
        }

        static byte[] Packet(int len, uint word4, bool zeroSum)
        {
            var p = new byte[len];
            Convertor.UInt32ToArray(0x57433246, p, 0);
            Convertor.UInt32ToArray(word4, p, 4);
            p[12] = 0x0A;                               // descriptor: address word; data: voltage
            // p[11] is still 0 here, so setting it to 256 minus the sum makes the total 0 mod 256,
            // and adding 1 makes it 1, a failing checksum; the cast to byte wraps any negative
            // result.
            p[11] = (byte)(256 - p.Sum(b => b) + (zeroSum ? 0 : 1));
            return p;
        }

        /// <summary>
        /// A 20-byte zero-sum packet is data, unless word 4 is 0xFFFFFFFF, which makes it
        /// calibration. A 24-byte packet with a bad sum is an ident descriptor. A 20-byte packet
        /// with a bad sum raises nothing.
        /// </summary>
        [Theory]
        [InlineData(20, 5u, true, "data")]
        [InlineData(24, 0x01020003u, true, "data")]      // a 24-byte packet that sums to 0 is data first
        [InlineData(24, 0x01020003u, false, "ident")]
        [InlineData(20, 0xFFFFFFFFu, true, "calibration")]
        [InlineData(20, 5u, false, "closed")]
        [InlineData(20, 0xFFFFFFFFu, false, "closed")]
        public void ReceivedPacketsAreTriedAsDataThenCalibrationThenDescriptor(int len, uint word4, bool zeroSum, string expected)
        {
            var c = new THCControl(false, "");
            // The value stays closed when no event fires.
            string got = "closed";
            c.OnReceive += d => got = "data";
            c.OnCalibrationData += d => got = "calibration";
            c.OnIdentData += d => got = "ident";
            typeof(THCControl).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { Packet(len, word4, zeroSum), new IPEndPoint(IPAddress.Loopback, 32453) });
            Assert.Equal(expected, got);
        }

        [Fact]
        public void DataDecodesFlagsAndTheCurrentWord()
        {
            byte[] p = new byte[24];
            Convertor.UInt32ToArray(0x8000 | 0x123, p, 8);                   // arc ok, raw
            Convertor.UInt32ToArray(0x00018000, p, 12);
            // Current 42 (0x2A) sits in the top byte, the max in bits 12 to 23 and the min in bits
            // 0 to 11.
            Convertor.UInt32ToArray(0x2A000000 | (0x456 << 12) | 0x789, p, 16);
            var d = new THCData(p);
            Assert.True(d.ArcOK && !d.TorchOn);
            Assert.Equal(new[] { 0x123u, 0x789u, 0x456u, 42u }, new[] { d.raw, d.CurrentMinRAW, d.CurrentMaxRAW, d.Current });
            // The word at offset 12 is 0x18000, which is 1.5 × 65536 and decodes as the voltage
            // 1.5.
            Assert.Equal(1.5, d.Voltage);
            // Current is read only from a full 24-byte packet, so the first 20 bytes of the same
            // data give 0.
            Assert.Equal(0u, new THCData(p.Take(20).ToArray()).Current);
        }

        [Fact]
        public void CalibrationTableReadsBackAndShortPacketsHoldNothing()
        {
            var t = new THCCalTable();
            t.AddData(300, 12.25);
            t.AddData(3000, 140.5);
            // Eight zero bytes go in front of the table data, where the parser expects the header.
            byte[] p = new byte[8].Concat(t.GetPacketData()).ToArray();
            var cal = new THCCalibrationData(p);
            Assert.Equal(new uint[] { 300, 3000 }, cal.rawpoints);
            Assert.Equal(new[] { 12.25, 140.5 }, cal.results);
            // Cutting off one byte leaves an incomplete table, which reads as count 0.
            Assert.Equal(0u, new THCCalibrationData(p.Take(p.Length - 1).ToArray()).count);
            // Old format: 16-bit entries, voltage with 4 fractional bits.
            var old = new THCCalibrationData(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0x2C, 1, 24, 0 });
            // The entry bytes 0x2C, 1 read low byte first as 300, and 24 reads as 24 / 16 = 1.5.
            Assert.Equal(300u, old.rawpoints[0]);
            Assert.Equal(1.5, old.results[0]);
        }
    }
}
