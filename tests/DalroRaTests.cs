/*
 * Drives DevCtl end to end against StandIn devices reached over UDP or a pty, and checks the
 * parsers, Logger and DevMediaCtl on their own. The device tests keep one order: find the device
 * with GetPorts, SelectDevice, Connect, then Init; after that, Until polls UpdateState as a host
 * loop would until the state matches, and StandIn.WaitFor confirms the lines the device reported
 * receiving. The parser tests build packets with StatePacket and feed them straight to ParseState,
 * Pin2Index, CreateFeature and GetLength. PiecesMedia replaces the link under DevMediaCtl, so each
 * read hands back exactly the bytes the test queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DalroRa;
using DalroRa.Packets;
using DalroRa.Parsers;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace Tests
{
    [Collection("DiscoveryUDP")]
    public class DalroRaTests
    {
        /// <summary>Updates the state until it matches, as a host's loop does; false after ms.</summary>
        internal static bool Until(DevCtl dc, Func<DevState, bool> match, int ms = 3000)
        {
            // The deadline is checked after each try, so even ms 0 makes one update; a state that
            // is null or not Valid never counts as a match.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                dc.UpdateState();
                if (dc.State != null && dc.State.Valid && match(dc.State))
                    return true;
                Thread.Sleep(10);
            } while (DateTime.Now < end);
            return false;
        }

        private static DevCtl ConnectUdp(string serial)
        {
            DevCtl dc = new DevCtl("1.0", null);
            // Single throws when discovery lists no device or several with this serial, so the
            // serial of each StandIn must be the only one listed.
            DevDescr dev = dc.GetPorts(DevFamily.Undefined).Single(d => d.SerialStr == serial);
            dc.SelectDevice(dev);
            Assert.True(dc.Connect());
            return dc;
        }

        [Fact]
        public void UdpControllerTakesTheCommandsAndShowsThemInItsState()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.4", "09000011", "02010005"))
            {
                DevCtl dc = ConnectUdp("09000011");
                dc.Logging = true;
                // Connect returns before the link is up: DevCtl is only Connecting until Init and
                // a valid state make it Connected.
                Assert.False(dc.Connected);
                Assert.True(dc.Connecting);
                dc.Init(50, new uint[] { 1000 }, new uint[] { 2000 }, new uint[] { 0x10 }, 10, 20);
                // LastValidPacket 0 and Outputs[0] 0x10 show that the Init packet, carrying the
                // 0x10 output word, was confirmed.
                Assert.True(Until(dc, s => s.LastValidPacket == 0 && s.Outputs[0] == 0x10));
                Assert.True(dc.Connected);
                Assert.Equal(0x02010005u, dc.State.Version);

                dc.JogStart(0, 1000);
                Assert.True(Until(dc, s => s.AxisState[0] == AxisStates.axisJogging && s.Position[0] > 0 && s.AxesActive == 1));
                // StopAxes takes a bit mask; 1 is axis 0, which the StandIn logs again as mask=1
                // further down.
                dc.StopAxes(1);
                Assert.True(Until(dc, s => s.AxisState[0] == AxisStates.axisIdle && s.AxesActive == 0));
                // HomeStart also takes a mask, not an index: 2 is bit 1, so axis 1 homes, ends at
                // position 777 and Referenced becomes 2.
                dc.HomeStart(2, 500, 777);
                Assert.True(Until(dc, s => s.AxisState[1] == AxisStates.axisHomeing));
                Assert.True(Until(dc, s => s.AxisState[1] == AxisStates.axisIdle && s.Position[1] == 777 && s.Referenced == 2));
                dc.SetCoords(new[] { 1, 2, 3, 4, 5, 6 });
                Assert.True(Until(dc, s => s.Position.SequenceEqual(new[] { 1, 2, 3, 4, 5, 6 })));
                dc.SetOutputs(new uint[] { 0x15, 0, 7 }, 3, 100);
                Assert.True(Until(dc, s => s.Outputs[0] == 0x15 && s.Outputs[2] == 7));

                Hashtable inputs = new Hashtable { { InputFuncs.inpEmergency, new PinDescriptor(PinDescriptor.Direction.dirInput, 1, 2, true) } };
                Hashtable outputs = new Hashtable { { (OutputFuncs)10, new PinDescriptor(PinDescriptor.Direction.dirOutput, 0, 3, false) } };
                // The StandIn logs the config as indices: the inverted emergency input on port 1
                // pin 2 becomes estop-pin=147, output function 10 on port 0 pin 3 becomes step1=3,
                // and functions left out are sent as 255. The controller then sits in jobEStop
                // with errEStopInt until HLEnable returns it to idle.
                dc.PinConfig(inputs, outputs);
                Assert.True(Until(dc, s => s.Job == DevJobs.jobEStop && s.eFound && s.eCode == Errors.errEStopInt));
                Assert.NotNull(dev.WaitFor(l => l.Contains("cmdPinconfig estop-pin=147 x-home=255 step1=3 dir1=255")));
                dc.HLEnable();
                Assert.True(Until(dc, s => s.Job == DevJobs.jobIdle && !s.eFound));

                Assert.False(dc.Get25thFeature);
                dc.SetFeature(" 1900 ");
                // The feature text is accepted with spaces around it; the lambda ignores the state
                // and only reads Get25thFeature, which was false before.
                Assert.True(Until(dc, s => dc.Get25thFeature));
                dc.EStop();
                // EStop leaves errEStopCmd with Outputs[0] cleared, and the StandIn also logs a
                // cmdStopMoving with mask 1.
                Assert.True(Until(dc, s => s.Job == DevJobs.jobEStop && s.eCode == Errors.errEStopCmd && s.Outputs[0] == 0));
                Assert.NotNull(dev.WaitFor(l => l == "#2 cmdStopMoving mask=1"));

                // without a state for 500 ms the connection drops
                dev.Dispose();
                // 700 ms exceeds the 500 ms without a state after which the link drops; one
                // UpdateState is enough to see it, and DeviceOpen is cleared as well.
                Thread.Sleep(700);
                dc.UpdateState();
                Assert.False(dc.Connected);
                Assert.Null(dc.DeviceOpen);
                // Because Logging was set at the start, commands, packets and features all reach
                // this file.
                string log = File.ReadAllText(Path.Combine("Logs", "devctl.log.log"));
                Assert.Contains("CMD_JOG #1", log);
                Assert.Contains("CMD_ESTOP", log);
                Assert.Contains("PACKET #", log);
                Assert.Contains("FEATURES", log);
            }
        }

        [Fact]
        public void FlushKeepsTheIndicesOfConfirmedPacketsSoTheNextCommandIsTaken()
        {
            using (new StandIn(true, "Controller", "10.77.0.4", "09000012", "02010005"))
            {
                DevCtl dc = ConnectUdp("09000012");
                dc.Init(50, new uint[0], new uint[0], new uint[0], 0, 0);
                dc.JogStart(0, 1000);
                Assert.True(Until(dc, s => s.LastValidPacket == 1 && s.AxisState[0] == AxisStates.axisJogging));
                // The queue is emptied but the packet indices carry on, so StopAxes gets the next
                // index and the controller takes it.
                dc.FlushHoldingPackets();
                dc.StopAxes(1);
                Assert.True(Until(dc, s => s.AxisState[0] == AxisStates.axisIdle));
                dc.Disconnect();
            }
        }

        [Fact]
        public void ConnectHasItsLogReadyWhenItReturns()
        {
            DevCtl dc = new DevCtl("1.0", null);
            dc.SelectDevice(new DevDescr(DevTypes.DEV_ARM_DUE_USB, DevMediaType.USB, null, "NONE", false));
            // the log is made on a thread of its own; the tries show one that comes late
            for (int i = 0; i < 10; i++)
            {
                // The serial NONE matches no plugged device, so every Connect fails, yet GetLogger
                // must already be set when it returns.
                Assert.False(dc.Connect());     // no such device is plugged in
                Assert.NotNull(dc.GetLogger);
            }
            dc.Disconnect();
        }

        [Fact]
        public void FtdiControllerIsListedWithTheVersionOfItsStateAndTakesCommands()
        {
            using (var pty = new PtyPair())
            {
                string host = pty.A, far = pty.B;
                // On its own, DiscoveryFTDI.Search types this prefix as CYDEZO4x; here GetPorts
                // lists it as CYDEZO23FT, and the StandIn's version 0x02030007 reads as 2.3.7, one
                // byte each for major and minor and the low 16 bits for the build.
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "MCrypt M4xN0001|Controller|" + host);
                using (StandIn dev = new StandIn(false, "Controller", far, "04000001", "02030007"))
                {
                    DevCtl dc = new DevCtl("1.0", null);
                    DevDescr ftdi = dc.GetPorts(DevFamily.Undefined).First();
                    Assert.Equal(DevMediaType.FTDI, ftdi.MediaType);
                    Assert.Equal(DevTypes.CYDEZO23FT, ftdi.Type);
                    Assert.Equal("2.3.7", ftdi.Version.VerStr);
                    // Listing does not open the device.
                    Assert.Null(dc.DeviceOpen);
                    dc.SelectDevice(ftdi);
                    Assert.True(dc.Connect());
                    dc.Init(50, new uint[0], new uint[0], new uint[0], 0, 0);
                    // A negative speed jogs axis 2 toward negative positions.
                    dc.JogStart(2, -500);
                    Assert.True(Until(dc, s => s.AxisState[2] == AxisStates.axisJogging && s.Position[2] < 0));
                    Assert.True(dc.Connected);
                    dc.Disconnect();

                    // a send error that is no comm error (here: no packet) is reported, not dropped
                    DevMediaFTDI media = new DevMediaFTDI();
                    Assert.NotNull(media.Connect(ftdi));
                    Assert.Throws<EFTDIException>(() => media.SendPacket(null));
                    media.Disconnect();
                }
            }
        }

        [Fact]
        public void TrajectoriesStayQueuedUntilTheControllerConfirmsThem()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.4", "09000011", "02010005"))
            {
                DevCtl dc = ConnectUdp("09000011");
                dc.Init(50, new uint[0], new uint[0], new uint[0], 0, 0);
                // three packets of 40 points: the controller's buffer holds 100, it refuses the third
                for (int t = 0; t < 3; t++)
                {
                    // The second argument is the first point's index, so the packets start at
                    // points 0, 40 and 80.
                    ITrajectory traj = dc.CreateTrajectory(40, (uint)(40 * t));
                    for (int n = 0; n < 40; n++)
                        traj.AddMovement(n, 1, -2, 0, 0, 0, 3);
                    Assert.True(dc.SendTrajectory(traj));
                }
                // The Init packet and the three trajectories are all held until the controller
                // confirms them.
                Assert.Equal(4, dc.PacketCount());
                Assert.NotNull(dev.WaitFor(l => l == "refused #3 cmdTrajectory: buffer full"));
                Assert.True(Until(dc, s => s.LastValidPacket == 2 && s.Job == DevJobs.jobMoving));
                dc.SendHoldingPackets();
                // Packets 0 to 2 are confirmed and dropped, leaving only the refused #3.
                Assert.Equal(1, dc.PacketCount());
                // Once 20 points are used, 60 of the 80 sent points remain in the 100-point
                // buffer, so the 40 of #3 now fit.
                Assert.True(Until(dc, s => s.TrajIndex >= 20));
                dc.SendHoldingPackets();
                Assert.True(Until(dc, s => s.LastValidPacket == 3));
                Assert.NotNull(dev.WaitFor(l => l == "#3 cmdTrajectory index=80 count=40"));
                // Running all 120 points takes longer, so the wait is raised to 5000 ms.
                Assert.True(Until(dc, s => s.Job == DevJobs.jobIdle && s.TrajIndex == 120 && s.TrajCount == 120, 5000));
                // These totals equal 120 points times the per-point values 1, -2, 0, 0, 0 and 3.
                Assert.Equal(new[] { 120, -240, 0, 0, 0, 360 }, dc.State.Position);
                dc.SendHoldingPackets();
                Assert.Equal(0, dc.PacketCount());

                // the queue stops at 50; the indices run past 255 and the confirmations still match
                for (int round = 1; round <= 6; round++)
                {
                    while (dc.PacketBufFreeCount() > 0)
                        Assert.True(dc.SendTrajectory(dc.CreateTrajectory(0, 120)));
                    // A full queue of 50 makes SendTrajectory return false instead of queuing
                    // more.
                    Assert.False(dc.SendTrajectory(dc.CreateTrajectory(0, 120)));
                    Assert.Equal(50, dc.PacketCount());
                    // After packet 3, round r ends at index 3 + 50·r kept to a byte: round 5 ends
                    // at 253 and round 6 at 303 & 0xFF = 47, so confirmations must match across
                    // the wrap past 255.
                    Assert.True(Until(dc, s => s.LastValidPacket == ((3 + 50 * round) & 0xFF)));
                    dc.SendHoldingPackets();
                    Assert.Equal(0, dc.PacketCount());
                }
            }
        }

        [Fact]
        public void BroadcastsReachTheControllerTheyName()
        {
            using (StandIn one = new StandIn(true, "Controller", "10.77.0.4", "09000011", "02010005"))
            using (StandIn two = new StandIn(true, "Controller", "10.77.0.5", "0A000022", "02010005"))
            {
                DevCtl dc = new DevCtl("1.0", null);
                dc.SelectDevice(dc.GetPorts(DevFamily.UDP).Single(d => d.SerialStr == "09000011"));
                // Before Connect the call goes out as a broadcast that only the selected
                // controller acts on; two never logs a BCast line.
                dc.CfgEthernet(Convertor.StringToUIntIp("10.77.0.12"), Convertor.StringToUIntIp("255.255.255.0"), Convertor.StringToUIntIp("10.77.0.1"));
                Assert.NotNull(one.WaitFor(l => l == "broadcast cmdEthParmBCast ip=10.77.0.12 mask=255.255.255.0 gate=10.77.0.1"));
                // RestoreEthernet is static, and both controllers receive the defaults.
                DevCtl.RestoreEthernet();
                foreach (StandIn dev in new[] { one, two })
                    Assert.NotNull(dev.WaitFor(l => l == "broadcast cmdEthParm ip=192.168.10.10 mask=255.255.255.0 gate=0.0.0.0"));

                Assert.True(dc.Connect());
                dc.Init(50, new uint[0], new uint[0], new uint[0], 0, 0);
                Assert.True(Until(dc, s => true));
                // After Connect the same command goes over the link as packet #1, with the gateway
                // 0.
                dc.CfgEthernet(Convertor.StringToUIntIp("10.77.0.13"), Convertor.StringToUIntIp("255.255.0.0"), 0);
                Assert.NotNull(one.WaitFor(l => l == "#1 cmdEthParm ip=10.77.0.13 mask=255.255.0.0 gate=0.0.0.0"));
                // LockMach3 reaches the controller twice, once over the link and once as a
                // broadcast.
                dc.LockMach3(false);
                Assert.NotNull(one.WaitFor(l => l == "link cmdLockDeviceBCast"));
                Assert.NotNull(one.WaitFor(l => l == "broadcast cmdLockDeviceBCast"));
                Assert.NotNull(dc.DeviceOpen);
                dc.Bootloader();
                Assert.NotNull(one.WaitFor(l => l == "broadcast cmdBootloader"));
                Assert.Null(dc.DeviceOpen);
                // Bootloader closes the device, and when relisted the controller reports BLMode
                // true while two stays false; ordinal order puts 09000011 first.
                Assert.Equal(new[] { true, false }, dc.GetPorts(DevFamily.UDP).OfType<IPDevDescr>().OrderBy(d => d.SerialStr).Select(d => d.BLMode));
                Assert.DoesNotContain(two.Lines, l => l.Contains("BCast") || l.Contains("Bootloader"));
            }
        }

        private static IParser Parser(string name)
        {
            // Any name other than PLCME3 or PLC230 falls back to Parser_CYDEZO4x.
            return name == "PLCME3" ? new Parser_PLCME3() : name == "PLC230" ? (IParser)new Parser_PLC230() : new Parser_CYDEZO4x();
        }

        private static byte[] StatePacket(int length, uint version)
        {
            // Byte 0 holds the length, so 78 and 90 both fit in one byte. The version goes at
            // offset 48, 1234 goes at offset 80 only for 90-byte packets (so MPGPos is 1234 only
            // then), and the last two bytes hold the CRC of every byte before them.
            byte[] p = new byte[length];
            p[0] = (byte)length;
            p[2] = 7;
            p[3] = 1;
            p[4] = 0x83;
            p[5] = 4;
            p[6] = (byte)Errors.errHardLimit;
            p[7] = 5;
            Convertor.UInt32ToArray(0x0A, p, 8);
            Convertor.UInt32ToArray(unchecked((uint)-1024), p, 12);
            Convertor.UInt32ToArray(version, p, 48);
            Convertor.UInt32ToArray(0xFFFFFFFF, p, 68);
            if (length == 90)
                Convertor.UInt32ToArray(1234, p, 80);
            ushort crc = (ushort)new CRCTool().crctablefast(p, length - 2);
            Convertor.UInt16ToArray(crc, p, length - 2);
            return p;
        }

        [Theory]
        [InlineData("CYDEZO4x", 78, 0x02010005u, true)]
        [InlineData("PLCME3", 90, 0x02010005u, true)]
        [InlineData("CYDEZO4x", 78, 0x01FF0005u, false)]     // major version below 2
        [InlineData("PLCME3", 78, 0x02010005u, false)]       // the length of another type
        public void ParseStateReadsAValidStateAndMarksOthersInvalid(string parser, int length, uint version, bool valid)
        {
            // Version is parsed even from an invalid packet, so it is checked before Valid.
            DevState s = Parser(parser).ParseState(StatePacket(length, version));
            Assert.Equal(version, s.Version);
            Assert.Equal(valid, s.Valid);
            if (!valid)
                return;
            Assert.Equal(DevJobs.jobMoving, s.Job);
            Assert.Equal(new[] { AxisStates.axisHomeing, AxisStates.axisJogging, AxisStates.axisIdle }, s.AxisState.Take(3).ToArray());
            Assert.Equal(7, s.LastValidPacket);
            Assert.Equal(3u, s.AxesActive);
            Assert.True(s.eFound);
            Assert.Equal(Errors.errHardLimit, s.eCode);
            Assert.Equal(-1024, s.Position[0]);
            Assert.False(s.THCOnline);
            Assert.Equal(length == 90 ? 1234u : 0u, s.MPGPos);
        }

        [Fact]
        public void ParseStateRefusesBrokenPackets()
        {
            Parser_CYDEZO4x parser = new Parser_CYDEZO4x();
            Func<byte[], byte[]>[] breaks =
            {
                p => { p[0]++; return p; },                      // length field
                p => { p[30] ^= 1; return p; },                  // CRC
                p => p.Take(50).ToArray(),                       // shorter than 52
                p => { p[3] = 7; return parser.SetIndex(p.Take(76).Concat(new byte[2]).ToArray(), 9); },  // job 9
            };
            // Each break starts from a valid 78-byte packet and must make ParseState throw
            // EParser, unlike the version and length cases above, which return a state marked
            // invalid.
            foreach (var broken in breaks)
                Assert.Throws<EParser>(() => parser.ParseState(broken(StatePacket(78, 0x02010005))));
        }

        [Theory]
        [InlineData("CYDEZO4x", 0, 17, false, 17)]
        [InlineData("CYDEZO4x", 1, 6, true, 0x97)]
        [InlineData("CYDEZO4x", 2, 1, true, 0x98)]
        [InlineData("PLCME3", 2, 3, true, 165)]
        [InlineData("PLCME3", 0, 16, false, 16)]
        [InlineData("PLC230", 0, 4, false, 4)]
        [InlineData("PLC230", 1, 0, true, 0x85)]
        public void PinsMapToIndicesAndBack(string parser, int port, int pin, bool inverted, int index)
        {
            IParser p = Parser(parser);
            // Inverted pins map to indices of 0x80 and up (0x97, 0x98, 165, 0x85), plain ones
            // below (17, 16, 4).
            Assert.Equal(index, p.Pin2Index(new PinDescriptor(PinDescriptor.Direction.dirOutput, port, pin, inverted)));
            PinDescriptor back = p.Index2Pin(index, PinDescriptor.Direction.dirInput);
            // Port, pin and inversion must survive the round trip; the direction comes back as the
            // dirInput passed to Index2Pin, not the dirOutput given to Pin2Index.
            Assert.Equal(new object[] { PinDescriptor.Direction.dirInput, port, pin, inverted }, new object[] { back.mDir, back.mPort, back.mPin, back.mInverted });
        }

        [Theory]
        [InlineData("1900", "1900")]
        [InlineData("aBfF", "ABFF")]
        [InlineData("", "")]
        [InlineData("190", null)]
        [InlineData("1G", null)]
        [InlineData(null, null)]
        public void CreateFeatureTakesPairsOfHexDigits(string text, string payload)
        {
            byte[] p = new Parser_CYDEZO4x().CreateFeature(text);
            if (payload == null)
            {
                Assert.Null(p);
                return;
            }
            // The length is little-endian in bytes 0 and 1, six plus one byte per hex pair: "1900"
            // gives 8 and "" gives 6. The command is in byte 2, and the payload runs from byte 4
            // up to the last two bytes.
            Assert.Equal(6 + payload.Length / 2, p[0] | p[1] << 8);
            Assert.Equal(Commands.cmdFeatures, (Commands)p[2]);
            Assert.Equal(payload, BitConverter.ToString(p, 4, p.Length - 6).Replace("-", ""));
        }

        [Fact]
        public void GetLengthReadsBothBytesOfALongPacket()
        {
            Parser_CYDEZO4x parser = new Parser_CYDEZO4x();
            // 11 points make 274 bytes, above 255, so the high length byte must be read too.
            Assert.Equal(274, parser.GetLength(parser.CreateTrajectory(11, 0)));
        }

        [Fact]
        public void LoggerThatCannotRotateItsFileThrowsTheCause()
        {
            // a folder holds the name the last log moves to
            Directory.CreateDirectory(Path.Combine("Logs", "held.1.log"));
            File.WriteAllText(Path.Combine("Logs", "held.log"), "");
            // held.log already exists, so opening the logger has to move it onto a name a folder
            // holds; the IOException from that move must reach the caller.
            Assert.ThrowsAny<IOException>(() => new Logger("held", new Parser_CYDEZO4x(), "header", false));
        }

        /// <summary>A link whose reads hand out the queued pieces, then nothing.</summary>
        private class PiecesMedia : IDevMedia
        {
            /// <summary>
            /// Both the test and ReadData lock Reads, because the test enqueues while DevMediaCtl
            /// may be reading.
            /// </summary>
            public readonly Queue<byte[]> Reads = new Queue<byte[]>();
            public int Flushes;
            private DevDescr dev;
            public DevDescr Connected { get { return dev; } }
            public DevDescr Connect(DevDescr aDevice) { return dev = aDevice; }
            public void Disconnect() { dev = null; }
            public byte[] ReadData(uint aSize) { lock (Reads) return Reads.Count > 0 ? Reads.Dequeue() : null; }
            public void SendPacket(byte[] aBytes) { }
            public void Flush() { Flushes++; }
            public void Dispose() { }
        }

        [Fact]
        public void DevMediaCtlJoinsAPacketSplitAcrossReadsAndDropsAShortOne()
        {
            PiecesMedia media = new PiecesMedia();
            // A packet whose little-endian length {6, 0} says 6 bytes arrives as 2 bytes, an empty
            // read, then 4 bytes; DevMediaCtl must join them into one.
            foreach (byte[] piece in new[] { new byte[] { 6, 0 }, null, new byte[] { 1, 2, 3, 4 } })
                media.Reads.Enqueue(piece);
            DevMediaCtl ctl = new DevMediaCtl(media);
            Assert.True(ctl.Connect(new DevDescr(DevTypes.CYDEZO23FT, DevMediaType.FTDI, null, "X", false), null));
            byte[] packet = null;
            for (int i = 0; i < 100 && packet == null; i++, Thread.Sleep(10))
                packet = ctl.PeekPacket();
            Assert.Equal(new byte[] { 6, 0, 1, 2, 3, 4 }, packet);

            // a frame longer than its length is dropped and the link flushed, with no log given
            lock (media.Reads) media.Reads.Enqueue(new byte[] { 4, 0, 1, 2, 3 });
            for (int i = 0; i < 100 && media.Flushes < 1; i++)
                Thread.Sleep(10);
            Assert.Equal(1, media.Flushes);
            Assert.Null(ctl.PeekPacket());

            // the rest of this one never comes: after three more tries the link is flushed, and
            // again as the short packet is dropped
            lock (media.Reads) media.Reads.Enqueue(new byte[] { 8, 0 });
            for (int i = 0; i < 100 && media.Flushes < 3; i++)
                Thread.Sleep(10);
            Assert.Equal(3, media.Flushes);
            Assert.Null(ctl.PeekPacket());
            ctl.Disconnect();
        }
    }
}
