using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using App.Data;
using DalroRa;
using Mach3Host;
using Tests.Support;
using Xunit;

namespace Tests
{
    [Collection("DiscoveryUDP")]
    public unsafe class AppDataTests
    {
        /// <summary>
        /// The texts are looked up for the current UI culture, so expected log messages are
        /// compared in whatever language the run resolves.
        /// </summary>
        private static readonly ResourceManager Messages = new ResourceManager("PLMachPlugin.Messages", typeof(MachineController).Assembly);

        /// <summary>A host connected through the plug-in to the controller stand-in, idle.</summary>
        private static PluginHost Connected(string serial)
        {
            PluginHost host = new PluginHost();
            // Fails the test when no found device carries this serial; the connect counts as
            // finished once the state reports jobIdle.
            Assert.NotNull(host.Select(serial));
            host.Controller.Connect();
            Assert.True(DalroRaTests.Until(host.Device, s => s.Job == DevJobs.jobIdle));
            return host;
        }

        /// <summary>Sends a trajectory of n one-step moves, as a running program does, until the device moves.</summary>
        private static void RunProgram(PluginHost host, int n = 50)
        {
            ITrajectory traj = host.Device.CreateTrajectory(n, 0);
            for (int k = 0; k < n; k++)
                traj.AddMovement(k, 1, 0, 0, 0, 0, 0);
            Assert.True(host.Device.SendTrajectory(traj));
            // The state must reach jobMoving so that a following stop code meets a running job.
            Assert.True(DalroRaTests.Until(host.Device, s => s.Job == DevJobs.jobMoving));
        }

        [Fact]
        public void ConnectConfiguresTheController()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.7", "06000071", "02010005"))
            using (PluginHost host = new PluginHost())
            {
                // X at 100 steps and Y at 50 steps on a reversed axis must reach the controller as
                // 100,-50 in cmdCoords.
                host.Face->Control[0].Coord = 100;
                host.Face->Control[1].Coord = 50;
                host.Face->Axis_Reverse[1] = 1;
                // Set so the test can see connecting clear the debug flag of input pin 3.
                host.Face->Debug_Pins[3].Debug = 1;
                Assert.NotNull(host.Select("06000071"));
                host.Controller.Connect();
                Assert.Empty(host.NewMessages());
                Assert.True(DalroRaTests.Until(host.Device, s => s.Job == DevJobs.jobIdle && s.Outputs[0] == 1));
                Assert.NotNull(dev.WaitFor(l => l == "#0 cmdPinconfig estop-pin=9 x-home=10 step1=1 dir1=2"));
                Assert.NotNull(dev.WaitFor(l => l == "#2 cmdCoords 100,-50,0,0,0,0"));
                // Output pin 1 has State 1, so the first output value is 1; the spindle is off.
                Assert.NotNull(dev.WaitFor(l => l == "#3 cmdSetOutputs 1,0,0 spindle=0 pwm=0"));
                Assert.Equal(0, host.Face->Debug_Pins[3].Debug);
                host.Controller.Update();   // the periodic call drops what the controller confirmed
                Assert.Equal(1, host.Device.PacketCount());   // and holds the outputs it sent
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedConnectWritesInitFailToTheHostLog(bool gone)
        {
            using (PluginHost host = new PluginHost())
            {
                // A controller of a version the code does not take never gives a valid state; a gone
                // one is not found again when connecting.
                using (new StandIn(true, "Controller", "10.77.0.7", "09000072", gone ? "02010005" : "01000005"))
                {
                    Assert.NotNull(host.Select("09000072"));
                    if (!gone)
                        host.Controller.Connect();
                }
                if (gone)
                    host.Controller.Connect();
                string expected = Messages.GetString("statInitFail") + (gone ? ": " + Messages.GetString("FTDINoDevSel") : "");
                // Single demands exactly one log message; StartsWith lets text follow the expected
                // start.
                Assert.StartsWith(expected, host.NewMessages().Single());
                Assert.False(host.Device.Connected);
                Assert.Equal(1, host.Face->Debug_Pins[25].Debug);   // the E-stop pin follows the debug flag
            }
        }

        [Fact]
        public void HomeAxisSendsSignedTargetAndSpeedOnlyWhenStopped()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.7", "09000073", "02010005"))
            using (PluginHost host = Connected("09000073"))
            {
                // Y homes at 5 units (1000 steps), towards minus, on a reversed axis.
                host.Common->HomeCoord[1] = 5;
                // Worked numbers: 5 units × 200 steps per unit × Unit_mul 100 percent gives
                // ref=1000. Home_Speed 1000 steps per second comes back as freq=-1000, negative
                // for this direction and reversal, and mask=2 is bit 1, axis Y.
                host.Common->Home_Direction[1] = 1;
                host.Face->Axis_Reverse[1] = 1;
                // Execution_Mode without its Ack makes the first HomeAxis log statHomeDiabled and
                // send nothing, since the next packet seen is #4 cmdHome.
                host.Face->Execution_Mode = 1;
                host.Controller.HomeAxis(1);
                Assert.Equal(new[] { Messages.GetString("statHomeDiabled") }, host.NewMessages());
                host.Face->Execution_Mode_Ack = 1;
                host.Controller.SetJogRate(2);
                host.Controller.SetJogRate(0);   // a jog that has ended
                host.Controller.HomeAxis(1);
                Assert.NotNull(dev.WaitFor(l => l == "#4 cmdHome mask=2 freq=-1000 ref=1000"));
                Assert.Empty(host.NewMessages());
            }
        }

        [Fact]
        public void StopJogStopsTheLinkedAxesAndClearsTheirHomeSense()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.7", "09000074", "02010005"))
            using (PluginHost host = Connected("09000074"))
            {
                host.Face->Control[0].Home_Sense = host.Face->Control[3].Home_Sense = true;
                // PluginHost slaves A (axis 3) to X with Link_with 0, so stopping X gives mask=9,
                // bits 0 and 3, and clears both Home_Sense flags set above.
                host.Controller.StopJog(0);
                Assert.NotNull(dev.WaitFor(l => l == "#4 cmdStopMoving mask=9"));
                Assert.False(host.Face->Control[0].Home_Sense || host.Face->Control[3].Home_Sense);
            }
        }

        [Fact]
        public void ControlCodesSetTheSpindleAndStopAll()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.7", "09000075", "02010005"))
            using (PluginHost host = Connected("09000075"))
            {
                // The periodic call sends the outputs with the spindle values that codes 3, 4 and 5 set.
                host.Common->Spindle = 1;
                // With Step_Dir_Chng 1, the speed 0.375 is expected as pwm=37, the fraction in
                // whole percent, with spindle=0.
                host.Common->Step_Dir_Chng = 1;
                host.Common->SpindleSpeed = 0.375;
                host.Controller.HandleControlCode(3);
                host.Controller.Update();
                Assert.NotNull(dev.WaitFor(l => l == "#4 cmdSetOutputs 0,0,0 spindle=0 pwm=37"));
                // With Step_Dir_Chng 0 and SpindleDirection 1, the speed is expected on the step
                // output as spindle=-2000, with pwm=0.
                host.Common->Step_Dir_Chng = 0;
                host.Common->SpindleSpeed = 1000;
                host.Common->SpindleDirection = 1;
                host.Controller.HandleControlCode(5);
                host.Controller.Update();
                Assert.NotNull(dev.WaitFor(l => l == "#5 cmdSetOutputs 0,0,0 spindle=-2000 pwm=0"));
                // Code 4 is expected to zero both spindle values.
                host.Controller.HandleControlCode(4);
                host.Controller.Update();
                Assert.NotNull(dev.WaitFor(l => l == "#6 cmdSetOutputs 0,0,0 spindle=0 pwm=0"));

                // Stopping a running program is reported to the security manager and the host.
                host.Common->GcodeLoaded = 1;
                // The trajectory takes packet #7, so the stop that code 65535 causes is #8, with
                // mask FF for all axes.
                RunProgram(host);
                host.Controller.HandleControlCode(65535);
                Assert.NotNull(dev.WaitFor(l => l == "#8 cmdStopMoving mask=FF"));
                Assert.Equal(new[] { Messages.GetString("statExStop") }, host.NewMessages());
            }
        }

        [Fact]
        public void LoadedProgramIsRefusedAndItsStopReportedSo()
        {
            using (StandIn dev = new StandIn(true, "Controller", "10.77.0.7", "09000076", "02010005"))
            using (PluginHost host = Connected("09000076"))
            {
                host.Load("part.nc");
                host.Controller.Update();
                // The security manager refuses: the machine is stopped, and a later stop of the
                // running program is reported as prohibited work.
                Assert.NotNull(dev.WaitFor(l => l == "#5 cmdStopMoving mask=FF"));
                RunProgram(host);
                host.Controller.HandleControlCode(65535);
                Assert.NotNull(dev.WaitFor(l => l == "#7 cmdStopMoving mask=FF"));
                // After that refusal the stop logs statRecIncorrectCode, where the stop in
                // ControlCodesSetTheSpindleAndStopAll logs statExStop.
                Assert.Equal(new[] { Messages.GetString("statRecIncorrectCode") }, host.NewMessages());
            }
        }

        private static string ProfileFile(string text)
        {
            // A new Guid name per call keeps repeated or parallel runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs f while a timer on this thread closes any dialog it shows; counts them.</summary>
        private static T ClosingDialogs<T>(Func<T> f, out int dialogs)
        {
            int closed = 0;
            // A Windows Forms timer ticks only while this thread pumps messages, which a modal
            // dialog shown inside f does, so Tick runs during the dialog and closes it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // OpenForms is copied with ToList first because closing a form removes it from
                // that collection while the loop walks it.
                timer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) { form.Close(); closed++; } };
                timer.Start();
                T result = f();
                dialogs = closed;
                return result;
            }
        }

        [Fact]
        public void ProfileReadsWritesSavesAndLoadsAgain()
        {
            string path = ProfileFile("<profile><Settings><Net><Port>5000</Port><On>True</On><Lower>true</Lower></Net>" +
                "<Name>mill</Name><Scale>2.5</Scale></Settings></profile>");
            // With true, keys holding slashes walk nested elements, as Net/Port does here.
            var profile = new XmlProfile(path, "Settings", true);
            Assert.True(profile.LoadDocument());
            Assert.Equal(5000, profile.GetInt("Net/Port"));
            Assert.True(profile.GetBool("Net/On"));
            Assert.False(profile.GetBoolOrDefault("Net/Lower", true));   // only "True" is true
            Assert.Equal(2.5, profile.GetDouble("Scale"));
            Assert.Equal("mill", profile.GetString("Name"));
            // A missing leaf, a missing parent and a path below a text-only element each fall back
            // to the given default.
            Assert.Equal(7, profile.GetIntOrDefault("Net/Missing", 7));
            Assert.Equal(7, profile.GetIntOrDefault("Gone/Port", 7));
            Assert.Equal("x", profile.GetStringOrDefault("Net/Port/Deeper", "x"));

            profile.SetInt("Net/Port", 6000);
            // Axis/X does not exist yet; the reload below shows that setting it creates the
            // elements.
            profile.SetDouble("Axis/X/Speed", 1.5);
            profile.SetBool("Axis/X/Reversed", true);
            profile.SetString("Name", "lathe");
            Assert.True(profile.SaveDocument());

            var again = new XmlProfile(path, "Settings", true);
            Assert.True(again.LoadDocument());
            Assert.Equal(6000, again.GetInt("Net/Port"));
            Assert.Equal(1.5, again.GetDoubleOrDefault("Axis/X/Speed", 0));
            Assert.True(again.GetBool("Axis/X/Reversed"));
            Assert.Equal("lathe", again.GetString("Name"));
        }

        [Fact]
        public void ProfileWithoutSlashPathsTakesTheKeyAsOneName()
        {
            string path = ProfileFile("<profile><Settings><Port>5000</Port><Net><Port>1</Port></Net></Settings></profile>");
            // With false, Net/Port is looked up as one name, which no element has, so the default
            // -1 comes back although Net holds a Port.
            var profile = new XmlProfile(path, "Settings", false);
            Assert.True(profile.LoadDocument());
            Assert.Equal(5000, profile.GetInt("Port"));
            Assert.Equal(-1, profile.GetIntOrDefault("Net/Port", -1));
            profile.SetInt("Speed", 3);
            Assert.Equal(3, profile.GetInt("Speed"));
        }

        [Fact]
        public void ProfileRemovesInvalidCharactersAfterAWarning()
        {
            // The control character and the surrogate pair are what the test expects to be
            // removed, leaving mill.
            string path = ProfileFile("<profile><Settings><Name>mi\u0001ll\uD83D\uDE00</Name></Settings></profile>");
            // Here the warning comes from the constructor, so the constructor runs under
            // ClosingDialogs; exactly one dialog is expected.
            var profile = ClosingDialogs(() => new XmlProfile(path, "Settings", true), out int dialogs);
            Assert.Equal(1, dialogs);
            Assert.True(profile.LoadDocument());
            Assert.Equal("mill", profile.GetString("Name"));
        }

        [Fact]
        public void ProfileThatIsNotXmlLoadsFalseAfterAWarning()
        {
            // An unclosed document: here the warning comes from LoadDocument rather than the
            // constructor.
            var profile = new XmlProfile(ProfileFile("<profile><Settings>"), "Settings", true);
            Assert.False(ClosingDialogs(() => profile.LoadDocument(), out int dialogs));
            Assert.Equal(1, dialogs);
        }
    }
}
