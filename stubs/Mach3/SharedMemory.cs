// Stand-in for the CNC host's shared memory, as the plug-in's MachineController reads it
// through the pointers the host hands over: the interface block `i`, the common block `u` (with
// the host's message log at byte offset 1161996 of it), the configuration block `ConfigBlock` and the
// extension block `t`, plus the host's log append function Module1.pm. Only the fields the
// plug-in reads are here; a host (stubs/Mach3Host, the tests) allocates the blocks zeroed.
using System;
using System.Runtime.InteropServices;

/// <summary>One axis of the interface block: motor pins, slaving and homing state.</summary>
[StructLayout(LayoutKind.Sequential, Size = 48)]
public struct AxisControl
{
    public int Enabled;
    public int AxisActive;      // a slave axis, moving with its master Link_with
    public int Link_with;
    public int Coord;           // steps
    public int StepPort, StepLine, StepInverted;
    public int DirPort, DirLine, DirInverted;
    public int Step_rev;        // steps per revolution (spindle)
    public bool Home_Sense;
}

/// <summary>One input (debug) or output pin definition; Port and Line count from 1, 0 is none.</summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
public struct PinDef
{
    public int Active, Port, Line, Inverted, Locked, State;
    public sbyte Debug;
}

/// <summary>The 7 axis controls (X, Y, Z, A, B, C, spindle), indexed in place.</summary>
public unsafe struct AxisControls
{
    public const int Count = 7;
    private fixed byte mData[Count * 48];

    public ref AxisControl this[int n]
    {
        get
        {
            if ((uint)n >= Count) throw new IndexOutOfRangeException();
            fixed (byte* p = mData) return ref ((AxisControl*)p)[n];
        }
    }
}

/// <summary>The 53 pin definitions of one kind, indexed in place.</summary>
public unsafe struct PinDefs
{
    public const int Count = 53;
    private fixed byte mData[Count * 28];

    public ref PinDef this[int n]
    {
        get
        {
            if ((uint)n >= Count) throw new IndexOutOfRangeException();
            fixed (byte* p = mData) return ref ((PinDef*)p)[n];
        }
    }
}

/// <summary>The interface block: axis setup, pins, debug and execution flags.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct i
{
    public AxisControls Control;
    public fixed int Axis_Reverse[AxisControls.Count];
    public fixed int Home_Speed[AxisControls.Count];     // steps per second
    public PinDefs Debug_Pins;
    public PinDefs Output_Pins;
    public fixed sbyte Debug_Flags[4];
    public int Debug_Mode;
    public int Execution_Mode, Execution_Mode_Ack;
    public int Option_Mask;
}

/// <summary>
/// The common block: units, homing, spindle, program state. The host's log lies in the same
/// block at byte LogOffset, past what a value type may hold, so a host allocates BlockSize bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct u
{
    public const int LogOffset = 1161996;
    public static readonly int BlockSize = LogOffset + sizeof(ATL.LogBuffer);

    public int DebugDone;
    public int DoubleFeedrate;
    public int GcodeLoaded;
    public int Spindle;
    public int SpindleDirection;
    public int StartHomingAxis;
    public int Step_Dir_Chng;
    public long Mread_PosLimits;
    public double SpindleSpeed;
    public fixed double HomeCoord[AxisControls.Count];
    public fixed double StepsPerUnitN[AxisControls.Count];
    public fixed double Unit_mul[AxisControls.Count];   // percent
    public fixed int Home_Direction[AxisControls.Count];
    public fixed sbyte GcodePath[260];
    public fixed sbyte MdiPath[260];

    /// <summary>The host's log in the block that starts at aBlock.</summary>
    public static ATL.LogBuffer* Log(u* aBlock)
    {
        return (ATL.LogBuffer*)((byte*)aBlock + LogOffset);
    }
}

/// <summary>The configuration block (the plug-in reads none of its fields).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ConfigBlock
{
}

/// <summary>The extension block (the plug-in reads none of its fields).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct t
{
}

namespace ATL
{
    /// <summary>The host's message log: the last Lines messages, Count written in all.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LogBuffer
    {
        public const int Lines = 32, LineLength = 256;
        public int Count;
        public fixed sbyte Text[Lines * LineLength];

        /// <summary>Message number n (0 is the first ever written), while still held.</summary>
        public string Message(int n)
        {
            fixed (sbyte* p = Text) return new string(p + (n % Lines) * LineLength);
        }
    }
}

public static unsafe class Module1
{
    /// <summary>Appends a NUL-terminated message to the host's log, cut to a line.</summary>
    public static void pm(ATL.LogBuffer* aLog, sbyte* aMessage)
    {
        sbyte* line = aLog->Text + (aLog->Count % ATL.LogBuffer.Lines) * ATL.LogBuffer.LineLength;
        int n = 0;
        while (n < ATL.LogBuffer.LineLength - 1 && aMessage[n] != 0)
        {
            line[n] = aMessage[n];
            n++;
        }
        line[n] = 0;
        aLog->Count++;
    }
}
