/*
 * Checks serial-port discovery against SerialDevice StandIns, each behind its own pty path, plus
 * FTDI typing from description strings and the port-insertion event of DiscoveryUartV2. Each
 * Device call names a protocol (legacy, ascii, framed, plc or none), an id and a version for the
 * StandIn, and the asserts tie them to the type, serial, version and flags that Search,
 * SearchBinary or DiscoveryPLC.Search returns. WaitFor checks which requests the StandIn logged,
 * showing what was sent as well as what came back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;

namespace Tests
{
    public class DevicesTests
    {
        /// <summary>
        /// Shared by all tests; Interlocked keeps the count unique even across threads, so each
        /// device gets its own path ttyDev1, ttyDev2 and so on.
        /// </summary>
        private static int links;

        /// <summary>A SerialDevice stand-in behind a socat pty pair; port is the host's end.</summary>
        private static StandIn Device(out string port, params string[] args)
        {
            // The path is made absolute against the current directory, so the StandIn and the
            // search open the same file.
            port = Path.GetFullPath("ttyDev" + Interlocked.Increment(ref links));
            return new StandIn(false, new[] { "SerialDevice", port }.Concat(args).ToArray());
        }

        [Fact]
        public void SearchFindsLegacyAndAsciiDevicesAndNothingOnASilentPort()
        {
            using (Device(out string legacy, "legacy", "09000011", "02010005"))
            using (Device(out string ascii, "ascii", "0C000022", "03000001"))
            using (Device(out string silent, "none", "0", "0"))
            using (Device(out string echo, "ascii", "0C000022", "03000001", "echo"))
            {
                UARTDevDescr d = DiscoveryUART.Search(DevFamily.Undefined, legacy);
                // Version 0x02010005 reads as 2.1.5, one byte each for major and minor and the low
                // 16 bits for the build.
                Assert.Equal(new object[] { DevTypes.CYDEZO4_ETH, 0x09000011u, "2.1.5", true, legacy },
                    new object[] { d.Type, d.Serial, d.Version.VerStr, d.IsBinary, d.PortName });
                d = DiscoveryUART.Search(DevFamily.Undefined, ascii);
                Assert.Equal(new object[] { DevTypes.DEV_ARM_DUE_USB, 0x0C000022u, "3.0.1", false },
                    new object[] { d.Type, d.Serial, d.Version.VerStr, d.IsBinary });
                // A port that never answers gives null, not an exception.
                Assert.Null(DiscoveryUART.Search(DevFamily.Undefined, silent));
                // The version's line ends after its marker, not at the echoed request before it.
                Assert.Equal("3.0.1", DiscoveryUART.Search(DevFamily.Undefined, echo).Version.VerStr);
            }
        }

        [Theory]
        [InlineData("09000011", DevFamily.UDP, true)]
        [InlineData("09000011", DevFamily.CDPLog, false)]
        [InlineData("01000011", DevFamily.UDP, false)]
        [InlineData("01000011", DevFamily.Undefined, true)]
        [InlineData("FF000011", DevFamily.CDPLog, true)]
        public void SearchKeepsTheAskedFamily(string id, DevFamily family, bool found)
        {
            using (Device(out string port, "legacy", id, "01000000"))
                Assert.Equal(found, DiscoveryUART.Search(family, port) != null);
        }

        [Fact]
        public void SearchBinaryFindsAFramedDevice()
        {
            using (var dev = Device(out string port, "framed", "0C000033", "01020003"))
            {
                UARTDevDescr d = DiscoveryUART.SearchBinary(DevFamily.Undefined, port);
                Assert.Equal(new object[] { DevTypes.DEV_ARM_DUE_USB, 0x0C000033u, "1.2.3", true },
                    new object[] { d.Type, d.Serial, d.Version.VerStr, d.BinarySearch });
                Assert.NotNull(dev.WaitFor(l => l == "framed ping", 0));
            }
        }

        [Fact]
        public void SearchBinaryRejectsRepliesWithABadCrc()
        {
            using (var dev = Device(out string port, "framed", "0C000033", "01020003", "badcrc"))
            {
                // The StandIn logged the serial request, so the request went out and only the
                // reply with the bad CRC was refused.
                Assert.Null(DiscoveryUART.SearchBinary(DevFamily.Undefined, port));
                Assert.NotNull(dev.WaitFor(l => l == "framed serial", 0));
            }
        }

        [Fact]
        public void PlcSearchReadsIdAndVersion()
        {
            using (Device(out string port, "plc", "08000123", "02000007"))
            {
                UARTDevDescr d = DiscoveryPLC.Search(DevFamily.Undefined, port);
                Assert.Equal(new object[] { DevTypes.PLC230, 0x08000123u, "2.0.7" }, new object[] { d.Type, d.Serial, d.Version.VerStr });
            }
        }

        [Fact]
        public void BootloaderCommandsReachTheDevice()
        {
            using (var ascii = Device(out string aport, "ascii", "0C000022", "03000001"))
            using (var framed = Device(out string fport, "framed", "0C000033", "01020003"))
            {
                DiscoveryUART.SendAsciiBootloaderCommand(aport);
                DiscoveryUART.SendBinaryBootloaderCommand(fport);
                Assert.NotNull(ascii.WaitFor(l => l == "bootloader ascii"));
                Assert.NotNull(framed.WaitFor(l => l == "bootloader binary"));
            }
        }

        [Fact]
        public void FtdiSearchTypesNamesByPrefixAndSkipsBadEntries()
        {
            // MCrypt M4xN maps to CYDEZO4x, MCrypt M3xN to PLCMLPT and any other text to Unknown;
            // the null entry is skipped, so four names give three devices, all showing 0x01020003
            // as 1.2.3.
            var found = DiscoveryFTDI.Search(new[] { "MCrypt M4xN A1", "MCrypt M3xN B2", null, "other" }, 0x01020003);
            Assert.Equal(new[] { DevTypes.CYDEZO4x, DevTypes.PLCMLPT, DevTypes.Unknown }, found.Select(d => d.Type).ToArray());
            Assert.All(found, d => Assert.Equal("1.2.3", d.Version.VerStr));
        }

        [Fact]
        public void UartV2ReportsAnInsertedPort()
        {
            // The name varies with the tick count, so runs are less likely to pick a port that
            // already exists.
            string port = "/dev/ttyUSB" + (50 + Environment.TickCount % 40);
            var inserted = new ManualResetEventSlim();
            // Only an insertion that lists this port sets the event; every other change is
            // ignored.
            EventHandler<PortsChangedArgs> seen = (s, e) => { if (e.EventType == EventType.Insertion && e.SerialPorts.Contains(port)) inserted.Set(); };
            DiscoveryUartV2.PortsChanged += seen;
            try
            {
                using (new StandIn(false, "SerialDevice", port, "none", "0", "0"))
                    Assert.True(inserted.Wait(5000));
            }
            finally
            {
                // The handler is removed and CleanUp called even when the wait fails, so later
                // tests do not inherit this subscription.
                DiscoveryUartV2.PortsChanged -= seen;
                DiscoveryUartV2.CleanUp();
            }
        }
    }
}
