/*
 * Starts two UDP controller processes and checks what DiscoveryUDP.Search reports for them: type,
 * address, receiving interface, version and bootloader flag. It also checks that a family argument
 * narrows the result to the matching device.
 */
using System.Linq;
using System.Net;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;

namespace Tests
{
    [Collection("DiscoveryUDP")]
    public class DiscoveryUdpTests
    {
        [Fact]
        public void FindsTwoControllersAndFlagsTheOneInBootloader()
        {
            using (new StandIn(true, "UdpController", "10.77.0.2", "09000011", "02010005"))
            using (new StandIn(true, "UdpController", "10.77.0.3", "0B000022", "03000001", "bl"))
            {
                var all = DiscoveryUDP.Search().Cast<IPDevDescr>().OrderBy(d => d.Serial).ToList();
                Assert.Equal(2, all.Count);
                Assert.Equal(DevTypes.CYDEZO4_ETH, all[0].Type);
                Assert.Equal(IPAddress.Parse("10.77.0.2"), all[0].Address);
                Assert.Equal(IPAddress.Parse("10.77.0.1"), all[0].Interface);
                Assert.Equal("2.1.5", all[0].Version.VerStr);
                Assert.False(all[0].BLMode);
                Assert.True(all[1].BLMode);
                Assert.Equal(DevTypes.CYDEZO4TITAN_ETH, all[1].Type);
            }
        }

        [Fact]
        public void SearchKeepsOnlyTheAskedFamily()
        {
            using (new StandIn(true, "UdpController", "10.77.0.2", "09000011", "02010005"))
            using (new StandIn(true, "UdpController", "10.77.0.3", "0C000022", "03000001"))
            {
                // Each process is reported under a different family, so each call returns exactly
                // one device.
                Assert.Equal(new[] { DevTypes.CYDEZO4_ETH }, DiscoveryUDP.Search(DevFamily.UDP).Select(d => d.Type).ToArray());
                Assert.Equal(new[] { DevTypes.DEV_ARM_DUE_USB }, DiscoveryUDP.Search(DevFamily.CDPLog).Select(d => d.Type).ToArray());
            }
        }
    }
}
