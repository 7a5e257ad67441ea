// Stand-in for the CNC host that loads the plug-in, doing the host's part and no more: it
// allocates the shared memory blocks (stubs/Mach3), fills an axis setup, creates the device
// control and the plug-in's MachineController, selects a device that GetPorts finds and
// reads back what the plug-in wrote to the host's log.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using App.Data;
using DalroRa;
using ZennoRix.Devices;

namespace Mach3Host
{
    public unsafe class PluginHost : IDisposable
    {
        public readonly i* Face;
        public readonly u* Common;
        public readonly ConfigBlock* Config;
        public readonly t* Ext;
        public readonly DevCtl Device;
        public readonly MachineController Controller;
        private int shown;

        public PluginHost()
        {
            Face = (i*)Alloc(sizeof(i));
            Common = (u*)Alloc(u.BlockSize);
            Config = (ConfigBlock*)Alloc(sizeof(ConfigBlock));
            Ext = (t*)Alloc(sizeof(t));
            // X, Y, Z with step/dir on port 1 (lines 2..7), A slaved to X (lines 8, 9), the
            // spindle's step/dir on lines 14, 15; 200 steps per unit, X homes at 10 units.
            for (int axis = 0; axis < 4; axis++)
            {
                ref AxisControl c = ref Face->Control[axis];
                c.Enabled = 1;
                c.StepPort = c.DirPort = 1;
                c.StepLine = 2 + 2 * axis;
                c.DirLine = 3 + 2 * axis;
                Face->Home_Speed[axis] = 1000;
                Common->StepsPerUnitN[axis] = 200;
                Common->Unit_mul[axis] = 100;
            }
            Face->Control[3].AxisActive = 1;
            Face->Control[3].Link_with = 0;
            Common->HomeCoord[0] = 10;
            ref AxisControl spindle = ref Face->Control[6];
            spindle.Enabled = 1;
            spindle.StepPort = spindle.DirPort = 1;
            spindle.StepLine = 14;
            spindle.DirLine = 15;
            spindle.Step_rev = 4096;
            // E-stop input on port 1 line 10, X home on line 11; enable output 1 on line 1.
            SetPin(ref Face->Debug_Pins[25], 1, 10);
            SetPin(ref Face->Debug_Pins[2], 1, 11);
            SetPin(ref Face->Output_Pins[1], 1, 1);
            Face->Output_Pins[1].State = 1;

            Device = new DevCtl("Mach3Host", typeof(PluginHost).Assembly);
            Controller = new MachineController(Face, Common, Config, Ext, Device, 0, 0);
        }

        private static void SetPin(ref PinDef pin, int port, int line)
        {
            pin.Active = 1;
            pin.Port = port;
            pin.Line = line;
        }

        private static IntPtr Alloc(int size)
        {
            IntPtr p = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, p, size);
            return p;
        }

        /// <summary>Selects the first device found (with the serial, if given); null if none.</summary>
        public DevDescr Select(string serial = null)
        {
            foreach (DevDescr found in Device.GetPorts(DevFamily.Undefined))
            {
                if (serial == null || found.SerialStr == serial)
                {
                    Device.SelectDevice(found);
                    return found;
                }
            }
            return null;
        }

        /// <summary>Tells the plug-in a program is loaded, as the host does after opening one.</summary>
        public void Load(string path)
        {
            byte[] b = Encoding.Default.GetBytes(path);
            Marshal.Copy(b, 0, (IntPtr)Common->GcodePath, Math.Min(b.Length, 259));
            Common->GcodePath[Math.Min(b.Length, 259)] = 0;
            Common->GcodeLoaded = 1;
        }

        /// <summary>The messages written to the host's log since the last call.</summary>
        public List<string> NewMessages()
        {
            List<string> res = new List<string>();
            ATL.LogBuffer* log = u.Log(Common);
            for (; shown < log->Count; shown++)
                res.Add(log->Message(shown));
            return res;
        }

        public void Dispose()
        {
            Controller.Dispose();
            Marshal.FreeHGlobal((IntPtr)Face);
            Marshal.FreeHGlobal((IntPtr)Common);
            Marshal.FreeHGlobal((IntPtr)Config);
            Marshal.FreeHGlobal((IntPtr)Ext);
        }
    }
}
