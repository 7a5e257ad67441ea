/*
 * Flashes a 3000-byte image through FlasherFactory against bootloader processes reached over UDP,
 * a serial pty pair and an FTDI path, and against an in-process channel. The Flash helper hooks
 * the progress and completion events before Program, then blocks until completion, returning the
 * result, the message and the bytes left at each report. The device processes print what they
 * received, and the tests match those lines with WaitFor. ReplyV2 and ReplyV3 build replies that
 * go straight to the protocol parsers and packet checkers, with no device involved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DeviceFlashing.Transfer;
using Devices.Packets;
using FlashProtocol;
using PacketCheckers;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

namespace Tests
{
    /// <summary>Its devices answer DiscoveryUDP, so it shares the collection of the discovery tests.</summary>
    [Collection("DiscoveryUDP")]
    public class FlasherTests
    {
        /// <summary>
        /// Because of the i/256 term the pattern shifts every 256 bytes, so the blocks differ and a
        /// misplaced block changes the hash that the start request carries.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        private static readonly DevDescr Device = new DevDescr(DevTypes.GC1, DevMediaType.UDP, null, "07000031", true);

        /// <summary>Runs Program and gives the progress reports and the completion.</summary>
        private static Tuple<bool, string, List<int>> Flash(IFlasher flasher)
        {
            // Progress events may come from another thread, so the list of remaining byte counts
            // is filled under its lock.
            var left = new List<int>();
            var done = new ManualResetEvent(false);
            bool ok = false;
            string message = null;
            flasher.OnProgress += (total, l) => { Assert.Equal(Image.Length, total); lock (left) left.Add(l); };
            flasher.OnCompeleted += (d, s, m) => { ok = s; message = m; done.Set(); };
            flasher.Program(Image);
            // Waits up to 30 s, so a flasher that never reports completion fails here instead of
            // hanging the run.
            Assert.True(done.WaitOne(30000), "no completion");
            return Tuple.Create(ok, message, left);
        }

        [Theory]
        [InlineData("udp", "02010003", -1)]
        [InlineData("udp", "03000001", 1024)]
        [InlineData("serial", "03000001", -1)]
        public void ProgramWritesTheImageToTheDeviceInBootloader(string link, string version, int busy)
        {
            string[] extra = busy < 0 ? new string[0] : new[] { "busy=" + busy };
            using (PtyPair pty = link == "serial" ? new PtyPair() : null)
            using (var dev = link == "serial"
                ? new StandIn(false, new[] { "Bootloader", "serial", pty.B, "07000031", version }.Concat(extra).ToArray())
                : new StandIn(true, new[] { "Bootloader", "udp", "10.77.0.4", "07000031", version }.Concat(extra).ToArray()))
            {
                // Over serial the descriptor names pty end A while the process reads end B; over
                // UDP the device is found by discovery.
                DevDescr device = link == "serial"
                    ? new UARTDevDescr(DevTypes.GC1, DevMediaType.UART, null, 0x07000031, false, pty.A, false)
                    : DiscoveryUDP.Search().Single(d => d.SerialStr == "07000031");
                IFlasher flasher = new FlasherFactory().CreateFlasher(device);
                var result = Flash(flasher);

                Assert.True(result.Item1, result.Item2 + string.Join("|", dev.Lines));
                // With 1024-byte blocks the image leaves 3000, 1976, 952 and 0 bytes: 3000 − 1024
                // = 1976, 1976 − 1024 = 952, and the last block carries the remaining 952.
                var expected = new List<int> { 3000, 1976, 952, 0 };
                if (busy >= 0)
                {
                    // With busy=1024 the process refuses the block at offset 1024 once, so that
                    // block is sent again and 1976 is reported twice.
                    expected.Insert(2, 1976);
                    Assert.NotNull(dev.WaitFor(l => l == "not taken 1024"));
                }
                Assert.Equal(expected, result.Item3);
                Assert.NotNull(dev.WaitFor(l => l == "write 2048 952 flagged"));
                // The start request must carry the image length and its SHA-256 as uppercase hex
                // with no separators, which is what BitConverter.ToString gives once its dashes
                // are removed.
                using (SHA256 sha = SHA256.Create())
                    Assert.NotNull(dev.WaitFor(l => l == "start 3000 " + BitConverter.ToString(sha.ComputeHash(Image)).Replace("-", "")));
            }
        }

        [Fact]
        public void RepliesThatStopMidwayEndInAReportedFailure()
        {
            using (var dev = new StandIn(true, "Bootloader", "udp", "10.77.0.4", "07000034", "03000001"))
            {
                IFlasher flasher = new FlasherFactory().CreateFlasher(DiscoveryUDP.Search().Single(d => d.SerialStr == "07000034"));
                // Disposing the process at the first progress report stops its replies
                // mid-transfer, and Program must still end with a failed completion within the 30
                // s wait.
                flasher.OnProgress += (total, left) => dev.Dispose();
                Assert.False(Flash(flasher).Item1);
            }
        }

        [Fact]
        public void DeviceThatNeverEntersBootloaderIsNotFound()
        {
            using (new StandIn(true, "UdpController", "10.77.0.5", "07000032", "03000001"))
            {
                DevDescr device = DiscoveryUDP.Search().Single(d => d.SerialStr == "07000032");
                // The process was started without bl and stays out of bootloader, so CreateFlasher
                // throws the NOT_IN_BOOTLOADER text formatted with the device.
                var ex = Assert.Throws<FlasherException>(() => new FlasherFactory().CreateFlasher(device));
                Assert.Equal(string.Format(FlashRC.Get()[Error.NOT_IN_BOOTLOADER], device), ex.Message);
            }
        }

        [Fact]
        public void ResetWithoutAnswerIsReportedOnce()
        {
            using (new StandIn(true, "UdpController", "10.77.0.5", "07000033", "03000001", "bl"))
            {
                IFlasher flasher = new FlasherFactory().CreateFlasher(DiscoveryUDP.Search().Single(d => d.SerialStr == "07000033"));
                var reports = new List<bool>();
                // Discovery flags this controller because it was started with bl, but the process
                // is a controller and not a bootloader.
                flasher.OnCompeleted += (d, s, m) => { lock (reports) reports.Add(s); };
                flasher.Program(Image);
                // The 6.5 s pause leaves room for a second completion; exactly one failed report
                // must have arrived.
                Thread.Sleep(6500);
                Assert.Equal(new[] { false }, reports);
            }
        }

        [Fact]
        public void FtdiRouterGetsTheFlasherOfItsPathAfterTheHandshake()
        {
            using (var pty = new PtyPair())
            using (var dev = new StandIn(false, "Bootloader", "ftdi", pty.B))
            {
                // Sets the variable to serial FT0042, a name and pty end A. PtyPair.Dispose clears
                // it again so that it does not reach later tests.
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "FT0042|Router|" + pty.A);
                var device = new FTDIDevDescr(DevTypes.PMRouter, new FlashVer(0), "FT0042", false);
                Assert.IsType<Firmware.Flashing.DeviceFlasher>(new FlasherFactory().CreateFlasher(device));
                Assert.True(device.BLMode);
                Assert.NotNull(dev.WaitFor(l => l == "handshake"));
            }
        }

        /// <summary>A version 2 device that takes each frame but answers the start request with the reply to an erase.</summary>
        private class StartRefusingChannel : CommChannel
        {
            private byte[] frame;
            public bool Open() { return true; }
            public void Close() { }
            public void Write(byte[] data) { frame = data; }
            public byte[] Read(int timeout)
            {
                var cmd = (BlockMode)frame[0];
                // For a write, the next offset is the offset at byte 4 plus the payload, which is
                // the frame length minus its 12-byte header; a 1024-byte block at offset 0 gives
                // 1024.
                uint next = cmd == BlockMode.CMD_PROG ? Convertor.ToUInt32(frame, 4) + (uint)frame.Length - 12 : 0;
                // Every command is echoed with status 0 except CMD_EXIT, which gets the reply to
                // an erase.
                return ReplyV2(cmd == BlockMode.CMD_EXIT ? BlockMode.CMD_ERASE : cmd, 0, next);
            }
        }

        [Fact]
        public void StartAnsweredWithAWrongAnswerIsReportedAsAFailure()
        {
            // Every block is accepted, so progress reaches 0, but the mismatched reply to the
            // start request turns the result into a failure.
            var result = Flash(new Firmware.Flashing.DeviceFlasher(Device, new StartRefusingChannel(), new FlashDeviceProtocol()));
            Assert.False(result.Item1);
            Assert.Equal(new List<int> { 3000, 1976, 952, 0 }, result.Item3);
        }

        private static byte[] ReplyV2(BlockMode cmd, uint status, uint next)
        {
            // Layout: the command word at 0, status at 4, bytes 8 to 11 left zero, and the next
            // offset at 12.
            byte[] r = new byte[16];
            Convertor.UInt32ToArray((uint)cmd, r, 0);
            Convertor.UInt32ToArray(status, r, 4);
            Convertor.UInt32ToArray(next, r, 12);
            return r;
        }

        [Fact]
        public void Version2RepliesAreCheckedForCommandAndStatus()
        {
            var v2 = new FlashDeviceProtocol();
            // A reply that names another command gives FLASH_WRONG_ANSWER, while a matching
            // command with a nonzero status throws.
            Assert.Equal(FlashResult.FLASH_WRONG_ANSWER, v2.ParseResponse(Device, BlockMode.CMD_ERASE, ReplyV2(BlockMode.CMD_EXIT, 0, 0)));
            Assert.Throws<FlasherException>(() => v2.ParseResponse(Device, BlockMode.CMD_ERASE, ReplyV2(BlockMode.CMD_ERASE, 5, 0)));
            // A successful exit reply yields null; a write reply yields a ResultWrite that carries
            // its next offset, 2048 here.
            Assert.Null(v2.ParseResponse(Device, BlockMode.CMD_EXIT, ReplyV2(BlockMode.CMD_EXIT, 0, 0)));
            Assert.Equal(2048u, ((ResultWrite)v2.ParseResponse(Device, BlockMode.CMD_PROG, ReplyV2(BlockMode.CMD_PROG, 0, 2048))).next_offset);
            // A version reply is parsed from its bytes into the version asserted, and a single
            // byte that does not parse throws.
            Assert.Equal("2.1.7", ((ResultVersion)v2.ParseResponse(Device, BlockMode.CMD_VERSION, new byte[] { 50, 46, 49, 46, 55 })).version.VerStr);
            Assert.Throws<FlasherException>(() => v2.ParseResponse(Device, BlockMode.CMD_VERSION, new byte[] { 63 }));
        }

        /// <summary>A version 3 reply: serial (3 bytes), type, length, command, status, code, next offset.</summary>
        private static byte[] ReplyV3(uint id, FlashCommand cmd, ResponseStatus status)
        {
            // Bytes 0 to 3 take the whole id, so both the serial and the type fields come from it;
            // byte 7, the code, stays zero, and the next offset is always 1024.
            byte[] r = new byte[12];
            Convertor.UInt32ToArray(id, r, 0);
            r[4] = 12;
            r[5] = (byte)cmd;
            r[6] = (byte)status;
            Convertor.UInt32ToArray(1024, r, 8);
            return r;
        }

        [Fact]
        public void Version3RepliesAreCheckedForDeviceCommandAndStatus()
        {
            var v3 = new FlashPacketBuilder();
            // Ids that differ from the device's 0x07000031 in either the last digit or the top
            // byte both give WrongDevice.
            Assert.Equal(FlashResult.WrongDevice, v3.ParseResponse(Device, BlockMode.CMD_PROG, ReplyV3(0x07000032, FlashCommand.Write, 0)));
            Assert.Equal(FlashResult.WrongDevice, v3.ParseResponse(Device, BlockMode.CMD_PROG, ReplyV3(0x08000031, FlashCommand.Write, 0)));
            // A reply for a command other than the one sent gives WrongCommand. Status Error
            // throws FlasherException, status Detailed throws FlasherDetail, and a seven-byte
            // packet also throws.
            Assert.Equal(FlashResult.WrongCommand, v3.ParseResponse(Device, BlockMode.CMD_PROG, ReplyV3(0x07000031, FlashCommand.Start, 0)));
            Assert.Throws<FlasherException>(() => v3.ParseResponse(Device, FlashCommand.Write, ReplyV3(0x07000031, FlashCommand.Write, ResponseStatus.Error)));
            Assert.Throws<Flashing.FlasherDetail>(() => v3.ParseResponse(Device, FlashCommand.Write, ReplyV3(0x07000031, FlashCommand.Write, ResponseStatus.Detailed)));
            Assert.Throws<FlasherException>(() => v3.ParseResponse(Device, FlashCommand.Write, new byte[7]));
            Assert.Null(v3.ParseResponse(Device, FlashCommand.Reset, ReplyV3(0x07000031, FlashCommand.Reset, 0)));
            Assert.Equal(1024u, ((ResultWrite)v3.ParseResponse(Device, FlashCommand.Write, ReplyV3(0x07000031, FlashCommand.Write, 0))).next_offset);
        }

        [Fact]
        public void PacketCheckersKeepOnlyRepliesFromTheDevice()
        {
            var device = new DevicePacketChecker(Device);
            byte[] ok = ReplyV3(0x07000031, FlashCommand.Write, 0);
            // DevicePacketChecker returns the very same array for a reply from the device, and
            // null for other ids or for a packet shorter than a reply.
            Assert.Same(ok, device.parse(ok));
            Assert.Null(device.parse(ReplyV3(0x07000032, FlashCommand.Write, 0)));
            Assert.Null(device.parse(ReplyV3(0x08000031, FlashCommand.Write, 0)));
            Assert.Null(device.parse(new byte[] { 0x31, 0, 0, 7, 7, 1, 0 }));
            var any = new PacketChecker(Device);
            Assert.Same(ok, any.parse(ok));
            Assert.Null(any.parse(new byte[7]));
        }
    }
}
