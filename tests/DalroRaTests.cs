using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using DalroRa;
using DalroRa.Packets;
using Tests.Support;
using Xunit;
using ZennoRix.Devices;

namespace Tests
{
    public class DalroRaTests
    {
        /// <summary>Updates the state until it matches, as a host's loop does; false after ms.</summary>
        private static bool Until(DevCtl dc, Func<DevState, bool> match, int ms = 3000)
        {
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
            DevDescr dev = dc.GetPorts(DevFamily.Undefined).Single(d => d.SerialStr == serial);
            dc.SelectDevice(dev);
            Assert.True(dc.Connect());
            return dc;
        }

        [Fact]
        public void UdpControllerTakesTheCommandsAndShowsThemInItsState()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.2", "09000011", "02010005"))
            {
                DevCtl dc = ConnectUdp("09000011");
                dc.Logging = true;
                Assert.False(dc.Connected);
                dc.Init(50, new uint[] { 1000 }, new uint[] { 2000 }, new uint[] { 0x10 }, 10, 20);
                Assert.True(Until(dc, s => s.LastValidPacket == 0 && s.Outputs[0] == 0x10));
                Assert.True(dc.Connected);
                Assert.Equal(0x02010005u, dc.State.Version);

                dc.JogStart(0, 1000);
                Assert.True(Until(dc, s => s.AxisState[0] == AxisStates.axisJogging && s.Position[0] > 0 && s.AxesActive == 1));
                dc.StopAxes(1);
                Assert.True(Until(dc, s => s.AxisState[0] == AxisStates.axisIdle && s.AxesActive == 0));
                dc.HomeStart(1, 500, 777);
                Assert.True(Until(dc, s => s.AxisState[1] == AxisStates.axisHomeing));
                Assert.True(Until(dc, s => s.AxisState[1] == AxisStates.axisIdle && s.Position[1] == 777 && s.Referenced == 2));
                dc.SetCoords(new[] { 1, 2, 3, 4, 5, 6 });
                Assert.True(Until(dc, s => s.Position.SequenceEqual(new[] { 1, 2, 3, 4, 5, 6 })));
                dc.SetOutputs(new uint[] { 0x15, 0, 7 }, 3, 100);
                Assert.True(Until(dc, s => s.Outputs[0] == 0x15 && s.Outputs[2] == 7));

                Hashtable inputs = new Hashtable { { InputFuncs.inpEmergency, new PinDescriptor(PinDescriptor.Direction.dirInput, 1, 2, true) } };
                Hashtable outputs = new Hashtable { { (OutputFuncs)10, new PinDescriptor(PinDescriptor.Direction.dirOutput, 0, 3, false) } };
                dc.PinConfig(inputs, outputs);
                Assert.True(Until(dc, s => s.Job == DevJobs.jobEStop && s.eFound && s.eCode == Errors.errEStopInt));
                Assert.NotNull(dev.WaitFor(l => l.Contains("cmdPinconfig estop-pin=147 x-home=255 step1=3 dir1=255")));
                dc.HLEnable();
                Assert.True(Until(dc, s => s.Job == DevJobs.jobIdle && !s.eFound));

                Assert.False(dc.Get25thFeature);
                dc.SetFeature(" 1900 ");
                Assert.True(Until(dc, s => dc.Get25thFeature));
                dc.EStop();
                Assert.True(Until(dc, s => s.Job == DevJobs.jobEStop && s.eCode == Errors.errEStopCmd && s.Outputs[0] == 0));
                Assert.NotNull(dev.WaitFor(l => l == "#2 cmdStopMoving mask=1"));
                dc.Disconnect();
                Assert.False(dc.Connected);
                string log = File.ReadAllText(Path.Combine("Logs", "devctl.log.log"));
                Assert.Contains("CMD_JOG #1", log);
                Assert.Contains("CMD_ESTOP", log);
                Assert.Contains("PACKET #", log);
                Assert.Contains("FEATURES", log);
            }
        }
    }
}
