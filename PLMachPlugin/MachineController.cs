/*
 * Connects a host's shared-memory machine description to a motion device controller. The host
 * passes in raw pointers to its data blocks, and every method reads or writes through them. The
 * methods read pin and axis settings from those blocks and turn them into device pin descriptors
 * and output words. They also start homing, stop jogs, compute spindle output from control codes,
 * and write status text to both the device log and a log buffer inside the common block. The
 * constructor stores the pointers and creates the helpers, Connect opens and configures the
 * device, and the other calls then check and update the many f* flags that they share.
 */
using System;
using System.Collections;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using System.Management;
using System.Xml.Serialization;
using ZennoRix.Devices;
using DalroRa;
using DalroRa.Packets;

using System.Diagnostics;

using SecureManagement;

namespace App.Data
{
	public unsafe partial class MachineController : IDisposable
    {
        /// <summary>
        /// Six motion axes, indexed 0 to 5, are looped over throughout; the spindle uses Control
        /// index 6, one past them.
        /// </summary>
        const int MACHPLUGIN_MAX_AXIS_CNT = 6;
        const int MACHPLUGIN_SPINDLE_AXIS = 6;
        /// <summary>
        /// Number of Debug_Pins entries that ClearDbgPins resets.
        /// </summary>
        const int MACHPLUGIN_PINDEFS_CNT = 53;
        /// <summary>
        /// Debug_Pins index of the emergency-stop input; PostCreate maps it to inpEmergency and
        /// Connect mirrors the halt flag into it.
        /// </summary>
        const int Dbg_EStop = 25;

        /// <summary>
        /// These statics are assigned once in the static constructor; with LINEAR_AXIS_CNT at 3,
        /// AxisSet scans only indices 3 to 5 for linked axes.
        /// </summary>
        private static int MACHPLUGIN_LINEAR_AXIS_CNT;
        private static int MACHPLUGIN_MAX_INDEX;
        private static int MACHPLUGIN_STRINGS_CNT;
        private static int MACHPLUGIN_FULL_MASK;
        private static int MACHPLUGIN_LAST_CODE;
        private static int MACHPLUGIN_FIRST_CODE;

        // Работа с памятью
        unsafe i* fFaceData;
        /// <summary>
        /// These pointers are supplied by the host and are never allocated or freed here, so they
        /// must stay valid for as long as any method of this object can run.
        /// </summary>
        unsafe u* fCommonData;
        unsafe ConfigBlock* fConstData;
        unsafe t* fExtData;

        /// <summary>
        /// Every hardware action goes through this controller; on a communication exception the
        /// methods disconnect it and post a halting message.
        /// </summary>
        DalroRa.DevCtl fDevC;
        SecManager fSecManager;
        System.Resources.ResourceManager fResMan;
        ZennoRix.THC.THCControl fTHControl;

        int fConfigNumber;
        int fChannel;
        ValueType fLastEStopTime;
        /// <summary>
        /// Zero means no jog is active; any other value makes AllStopped false, which blocks homing
        /// and stopping jogs.
        /// </summary>
        int fJogRate;
        /// <summary>
        /// fPWMOut (0 to 100) and fSpinStep are computed in HandleControlCode and only reach
        /// hardware when SyncOutput sends them.
        /// </summary>
        int fPWMOut;
        int fSpinStep;
        int fOutputs;
        bool fWasPulsed;
        bool fWasHoming;
        DalroRa.DevJobs fLastJob;
        int fTimerValue;
        bool fInitializating;
        bool fEstopIsFixed;
        int fCalibrationStep;
        double fCalibrationValue;
        double fCalibrationFrequency;
        double fCalibrationOldProgress;
        bool fGlbHomingInput;
        bool fWasSimulated;
        /// <summary>
        /// Allocated with one entry per motion axis in the constructor.
        /// </summary>
        bool[] fCompletedM;
        bool fContactState;
        bool fIsPaused;
        bool fFinePos;
        bool fCanProbe;
        /// <summary>
        /// Set by GCodeFileLoaded once it has reported a program path, so that the same path is not
        /// reported again.
        /// </summary>
        bool fNeedLoadProgram;
        bool fNeedOnLineSync;
        bool fSecManagerActive;
        string fCurGCodeFile;
        /// <summary>
        /// Reset to errUnknown by FillSMPacket; the stop path in HandleControlCode compares it with
        /// errWorkProhibited to choose its message.
        /// </summary>
        DalroRa.Packets.Errors fConnectionError;
        SecureManagement.SecManager.ActionType fSMAction;
        bool fClearM6;
        bool fWasStarting;
        bool fWasReset;
        bool fSecManagementContinuous;
        bool fJustSent;
        bool fWasRestarted;
        bool fNeedEveryCommand;
        bool fWasUnknownError;
        bool fWasLimiting;
        bool fWasPartialBlock;
        bool fWasEStop;
        bool fWorkingChanged;
        bool fWasRebaseEvent;
        uint[] fPrevPorts;
        uint[] fPortMasks;
        /// <summary>
        /// Per-axis record of a sensed homing signal; StopJog refuses to act while the linked axis
        /// has it set, and CorrectHomingSetup writes it together with Control[].Home_Sense.
        /// </summary>
        bool[] fHomingSingalSensed;
        bool fResetDebugStatus;
        bool fNeedHomingCheck;
        bool fHomingStarted;
        /// <summary>
        /// Cleared on every Connect.
        /// </summary>
        long fDurationLimit;
        long fDurationTotal;

        /// <summary>
        /// Signals a new job through HandleChangeCC, then either sends the MDI text read from the
        /// common block directly or asks the security server for permission for a file and device.
        /// Only the permission path resets the per-command and error tracking; both paths mark
        /// fWasReset.
        /// </summary>
        private void FillSMPacket(SecureManagement.SecManager.ActionType aAction, string aFile, ZennoRix.Devices.DevDescr aDevice)
        {
            HandleChangeCC(MachineStatus.StartNewJob);
            fSMAction = aAction;
            fSecManagementContinuous = false;
            fJustSent = false;
            if (aAction == SecManager.ActionType.MDI)
                fSecManager.SendMDIcommand(aAction, StrFromPtr(fCommonData->MdiPath), fDevC.DeviceOpen);
            else
            {
                fSecManager.AskServerPermition(aAction, aFile, aDevice);

                fNeedEveryCommand = false;
                fConnectionError = DalroRa.Packets.Errors.errUnknown;
                fWasUnknownError = false;
            }
            fWasReset = true;
        }

        /// <summary>
        /// Copies a null-terminated ANSI string out of shared memory into a new managed string on
        /// each call; a null pointer yields null.
        /// </summary>
        private string StrFromPtr(sbyte* aStr)
        {
            return Marshal.PtrToStringAnsi((IntPtr)aStr);
        }

        private void EventRouter(string mess) { }

        /// <summary>
        /// Returns true once for each newly loaded program. That happens when GcodeLoaded is
        /// nonzero and either the path differs from the cached one or no load has been reported
        /// yet. It logs a blank line and the path, caches the path and sets fNeedLoadProgram.
        /// Example: after "a.nc" is reported, a second call returns false; once GcodeLoaded drops
        /// to zero the cache is cleared, so loading "a.nc" again compares unequal and returns true.
        /// </summary>
        private bool GCodeFileLoaded()
        {
            if (0 != fCommonData->GcodeLoaded)
            {
                if (!string.Equals(fCurGCodeFile, StrFromPtr(fCommonData->GcodePath)) || !fNeedLoadProgram)
                {
                    fDevC.LogString(string.Empty);
                    fDevC.LogString(string.Format("!G-CODE! Program file loaded: {0}", StrFromPtr(fCommonData->GcodePath)));
                    fCurGCodeFile = StrFromPtr(fCommonData->GcodePath);
                    fNeedLoadProgram = true;
                    fWorkingChanged = false;
                    fWasRebaseEvent = false;

                    return true;
                }
            }
            else
            {
                fCurGCodeFile = string.Empty;
            }

            return false;
        }


        /// <summary>
        /// Finishes the handshake started by DebugMessage by setting DebugDone to 1 one time; later
        /// calls do nothing until another message arrives.
        /// </summary>
        private void ClearDebugStatus()
        {
            if (fResetDebugStatus)
            {
                fResetDebugStatus = false;
                fCommonData->DebugDone = 1;
            }
        }

        /// <summary>
        /// Writes the text to the device log when a controller exists, then appends an ANSI copy of
        /// it to the log buffer at a fixed byte offset inside the common block. Clearing DebugDone
        /// and arming fResetDebugStatus marks the message as pending until ClearDebugStatus runs.
        /// </summary>
        private void DebugMessage(string aStr, bool aHalt)
        {
            if (fDevC != null)
            {
                fDevC.LogString(aStr);
            }
            void* lData = (void*)(new IntPtr(this.fCommonData) + 1161996);
            if (lData != null)
            {
                // The unmanaged copy exists only for the duration of the pm call and is freed
                // straight after it.
                IntPtr lStr = Marshal.StringToHGlobalAnsi(aStr);
                Module1.pm((ATL.LogBuffer*)lData, (sbyte*)lStr.ToPointer());
                Marshal.FreeHGlobal(lStr);
            }
            // Bit 0 of Debug_Flags[0] is only ever set here, never cleared, so one message with
            // aHalt true keeps AllStopped false until other code clears the flag.
            this.fFaceData->Debug_Flags[0] |= (sbyte)(aHalt ? 1 : 0);
            this.fCommonData->DebugDone = 0;
            fResetDebugStatus = true;
        }

        /// <summary>
        /// Sign multiplier for values sent to the device: -1 when the axis is marked reversed,
        /// otherwise 1. Example: Coord 500 on a reversed axis is sent as -500.
        /// </summary>
        private int LocalAxisState(int aAxis)
        {
            int res;

            if (this.fFaceData->Axis_Reverse[aAxis] != 0)
                res = -1;
            else
                res = 1;

            return res;
        }

        /// <summary>
        /// Motion may start only when no halt flag is set, the device job is idle, the execution
        /// mode has been acknowledged, and no jog rate is set.
        /// </summary>
        private bool AllStopped()
        {
            bool res;

            if ((this.fFaceData->Debug_Flags[0] == 0) && (fDevC.State.Job == DalroRa.DevJobs.jobIdle) &&
                (this.fFaceData->Execution_Mode == this.fFaceData->Execution_Mode_Ack) &&
                (fJogRate == 0))
            {
                res = true;
            }
            else
                res = false;

            return res;
        }

        /// <summary>
        /// Builds a bit mask of the axis plus every active axis among indices 3 to 5 whose
        /// Link_with points at it. Example: anAxis 0, with Control[4] active and linked to 0, gives
        /// 1 | 16 = 0x11.
        /// </summary>
        private uint AxisSet(int anAxis)
        {
            int axis;
            uint res;

            res = (uint)(1 << anAxis);
            for (axis = MACHPLUGIN_LINEAR_AXIS_CNT; axis < MACHPLUGIN_MAX_AXIS_CNT; axis++)
            {
                if ((this.fFaceData->Control[axis].AxisActive != 0) && (this.fFaceData->Control[axis].Link_with == anAxis))
                    res |= (uint)(1 << axis);
            }

            return res;
        }

        /// <summary>
        /// Returns the index an active axis is linked to, or -1 when the axis is not active.
        /// </summary>
        private int NonBase(int anAxis)
        {
            int res;

            if (this.fFaceData->Control[anAxis].AxisActive != 0)
                res = this.fFaceData->Control[anAxis].Link_with;
            else
                res = -1;

            return res;
        }

        /// <summary>
        /// anAxisMask is a bit mask here, not an index, and only its lowest 6 bits are read. For
        /// example 0x11 updates axes 0 and 4 in both the local array and the shared Control block.
        /// </summary>
        private void CorrectHomingSetup(int anAxisMask, bool aValue)
        {
            int i;

            i = 0;
            while (i < MACHPLUGIN_MAX_AXIS_CNT)
            {
                if ((anAxisMask & 1) != 0)
                {
                    fHomingSingalSensed[i] = aValue;
                    this.fFaceData->Control[i].Home_Sense = aValue;
                }

                anAxisMask = anAxisMask >> 1;
                i++;
            }
        }

        /// <summary>
        /// Maps the exception case to a localized resource string and uses FTDIUnknown for unlisted
        /// cases. When Line is 0 or more it appends the source location, giving for example "text,
        /// Dev.cs(120)".
        /// </summary>
        private string MDeviceException(ZennoRix.Devices.EMediaException e)
        {
            string res = null;
            switch (e.Case)
            {
                case EMediaException.ExCases.NoData:
                    res = fResMan.GetString("FTDINoData");
                    break;
                case EMediaException.ExCases.Enumerate:
                    res = fResMan.GetString("FTDIEnumerate");
                    break;
                case EMediaException.ExCases.NoDevSelected:
                    res = fResMan.GetString("FTDINoDevSel");
                    break;
                case EMediaException.ExCases.Configure:
                    res = fResMan.GetString("FTDIConfigure");
                    break;
                case EMediaException.ExCases.Closing:
                    res = fResMan.GetString("FTDIClosing");
                    break;
                case EMediaException.ExCases.Read:
                    res = fResMan.GetString("FTDIRead");
                    break;
                case EMediaException.ExCases.Write:
                    res = fResMan.GetString("FTDIWrite");
                    break;
                case EMediaException.ExCases.Common:
                    res = fResMan.GetString("FTDICommon");
                    break;
                case EMediaException.ExCases.Closed:
                    res = fResMan.GetString("FTDIClosed");
                    break;
                default:
                    res = fResMan.GetString("FTDIUnknown");
                    break;
            }
            if (e.Line >= 0)
            {
                res = res + ", " + e.File + "(" + e.Line + ")";
            }

            return res;
        }


        private void DescrPin(Hashtable aHashtable, int anIdx, DalroRa.InputFuncs aKey)
        {
            if ((this.fFaceData->Debug_Pins[anIdx].Active != 0) && (this.fFaceData->Debug_Pins[anIdx].Port > 0) && (this.fFaceData->Debug_Pins[anIdx].Line > 0))
            {
                aHashtable.Add(aKey, new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirInput, this.fFaceData->Debug_Pins[anIdx].Port - 1, this.fFaceData->Debug_Pins[anIdx].Line - 1, this.fFaceData->Debug_Pins[anIdx].Inverted != 0));
            }
        }

        /// <summary>
        /// Output counterpart of DescrPin, with the same 1-based to 0-based conversion and the same
        /// duplicate-key rule.
        /// </summary>
        private void DescrPinOut(Hashtable aHashtable, int anIdx, DalroRa.OutputFuncs aKey)
        {
            if ((this.fFaceData->Output_Pins[anIdx].Active != 0) && (this.fFaceData->Output_Pins[anIdx].Port > 0) && (this.fFaceData->Output_Pins[anIdx].Line > 0))
            {
                aHashtable.Add(aKey, new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Output_Pins[anIdx].Port - 1, this.fFaceData->Output_Pins[anIdx].Line - 1, this.fFaceData->Output_Pins[anIdx].Inverted != 0));
            }
        }

        private void ClearDbgPins()
        {
            for (int i = 0; i < MACHPLUGIN_PINDEFS_CNT; i++)
                this.fFaceData->Debug_Pins[i].Debug = 0;
        }

        private bool DebugOK(ZennoRix.Devices.DevTypes aType, int aPort, int aLine)
        {
            bool res;
            switch (aType)
            {
                case DevTypes.PLCMLPT2:
                case DevTypes.PLCMLPT:
                    if (aPort == 0)
                        res = (((aLine >= 9) && (aLine <= 12)) || (aLine == 14));
                    else if ((aPort >= 1) && (aPort <= 2))
                        res = ((aLine >= 0) && (aLine <= 5));
                    else
                        res = false;
                    break;
                case DevTypes.PLCME1:
                case DevTypes.CYDEZO4x:
                case DevTypes.PLCME1b:
                    res = ((aPort == 0) && (((aLine >= 9) && (aLine <= 12)) || (aLine == 14)));
                    break;
                case DevTypes.PLCME3:
                    res = (((aPort >= 0) && (aPort <= 2)) && (((aLine >= 9) && (aLine <= 12)) || (aLine == 14)));
                    break;
                case DevTypes.GC1:
                    res = ((aPort == 1) && ((aLine >= 0) && (aLine <= 9)));
                    break;
                case DevTypes.PLC230:
                    res = ((aPort == 0) && (((aLine >= 9) && (aLine <= 12)) || (aLine == 14))) ||
                        (aPort == 1);
                    break;
                default:
                    res = false;
                    break;
            }

            return res;
        }

        /// <summary>
        /// Output counterpart of DebugOK. The port/line pairs it accepts limit the port index to 0
        /// to 2, which keeps SyncOutput within its three-word array.
        /// </summary>
        private bool OutputOK(ZennoRix.Devices.DevTypes aType, int aPort, int aLine)
        {
            bool res;
            
            switch(aType)
            {
                case DevTypes.PLCMLPT2:
                case DevTypes.PLCMLPT:
                    if (aPort == 0)
                        res = (((aLine >= 0) && (aLine <= 8)) || (aLine == 13) || (aLine == 15) || (aLine == 16));
                    else if (aPort == 2)
                        res = ((aLine >= 6) && (aLine <= 8));
                    else
                        res = false;
                    break;
                case DevTypes.PLCME1:
                case DevTypes.CYDEZO4x:
                case DevTypes.PLCME1b:
                    res = ((aPort == 0) && 
                            ((((aLine >= 0) && (aLine <= 8)) || (aLine == 13)) || (aLine == 15) || (aLine == 16)));
                    break;
                case DevTypes.PLCME3:
                    res = (((aPort >= 0) && (aPort <= 2)) &&
                             ((((aLine >= 0) && (aLine <= 8)) || (aLine == 13)) || (aLine == 15) || (aLine == 16)));
                    break;
                case DevTypes.GC1:
                    res = (((aPort == 0) && (aLine >= 0) && (aLine <= 4)));
                    break;
                case DevTypes.PLC230:
                    res = ((aPort == 0) && (((aLine >= 0) && (aLine <= 8)) || (aLine == 13) || (aLine == 15) || (aLine == 16))) ||
                        (aPort == 2);
                    break;
                default:
                    res = false;
                    break;
            }

            return res;
        }

        private void SyncOutput()
        {
            uint[] ports = null;
            int i, pin;
            bool driven, flip;
            DevTypes lType;
            uint m;

            lType = fDevC.DeviceOpen.Type;
            ports = new uint[3];
            ports[0] = 0;
            ports[1] = 0;
            ports[2] = 0;
            // Only the first 30 Output_Pins entries are scanned here.
            for (i = 0; i < 30; i++)
            {
                if ((this.fFaceData->Output_Pins[i].Active != 0) &&
                    (this.fFaceData->Output_Pins[i].Line > 0) && (this.fFaceData->Output_Pins[i].Port > 0) &&
                    OutputOK(lType, this.fFaceData->Output_Pins[i].Port - 1, this.fFaceData->Output_Pins[i].Line - 1))
                {
                    pin = this.fFaceData->Output_Pins[i].Line;
                    m = (uint)1 << (pin - 1);
                    // In debug mode, entries 1 to 6 (mapped to outEn1..outEn6 in PostCreate) get
                    // their level flipped once more after the inversion below.
                    flip = ((this.fFaceData->Debug_Mode != 0) && (i >= 1) && (i <= 6));
                    // The pin is driven when exactly one of State and Inverted is set.
                    driven = (this.fFaceData->Output_Pins[i].State != 0) != (this.fFaceData->Output_Pins[i].Inverted != 0);
                    if (flip)
                        driven = !driven;
                    if (driven)
                    {
                        ports[this.fFaceData->Output_Pins[i].Port - 1] |= m;
                    }
                }
            }

            fDevC.SetOutputs(ports, (Byte)fPWMOut, fSpinStep);
        }

        /// <summary>
        /// Sends all six axis coordinates to the device, with the sign of each corrected for
        /// reversed axes.
        /// </summary>
        private void SyncCoord()
        {
            int[] coords = null;
            int i;

            coords = new int[MACHPLUGIN_MAX_AXIS_CNT];
            for (i = 0; i < MACHPLUGIN_MAX_AXIS_CNT; i++)
            {
                coords[i] = fFaceData->Control[i].Coord * LocalAxisState(i);
            }
            fDevC.SetCoords(coords);
        }

        /// <summary>
        /// Builds the input table (home, limit, emergency, probe and THC inputs) and the output
        /// table (enables, current, charge pumps, per-axis step/dir and spindle pins), then passes
        /// both to PinConfig. Each axis uses three consecutive Debug_Pins entries in the order high
        /// limit, low limit, home: X uses 0, 1, 2, Y uses 3, 4, 5, and so on.
        /// </summary>
        private void PostCreate()
        {
            Hashtable lTable = null, lDbg = null;
            int i;

            lTable = new Hashtable();
            lDbg = new Hashtable();

            DescrPin(lTable, 2, DalroRa.InputFuncs.inpXHome);
            DescrPin(lTable, 5, DalroRa.InputFuncs.inpYHome);
            DescrPin(lTable, 8, DalroRa.InputFuncs.inpZHome);
            DescrPin(lTable, 11, DalroRa.InputFuncs.inpAHome);
            DescrPin(lTable, 14, DalroRa.InputFuncs.inpBHome);
            DescrPin(lTable, 17, DalroRa.InputFuncs.inpCHome);

            DescrPin(lTable, 0, DalroRa.InputFuncs.inpXHiLim);
            DescrPin(lTable, 1, DalroRa.InputFuncs.inpXLoLim);
            DescrPin(lTable, 3, DalroRa.InputFuncs.inpYHiLim);
            DescrPin(lTable, 4, DalroRa.InputFuncs.inpYLoLim);
            DescrPin(lTable, 6, DalroRa.InputFuncs.inpZHiLim);
            DescrPin(lTable, 7, DalroRa.InputFuncs.inpZLoLim);
            DescrPin(lTable, 9, DalroRa.InputFuncs.inpAHiLim);
            DescrPin(lTable, 10, DalroRa.InputFuncs.inpALoLim);
            DescrPin(lTable, 12, DalroRa.InputFuncs.inpBHiLim);
            DescrPin(lTable, 13, DalroRa.InputFuncs.inpBLoLim);
            DescrPin(lTable, 15, DalroRa.InputFuncs.inpCHiLim);
            DescrPin(lTable, 16, DalroRa.InputFuncs.inpCLoLim);

            DescrPin(lTable, Dbg_EStop, DalroRa.InputFuncs.inpEmergency);
            DescrPin(lTable, 22, DalroRa.InputFuncs.inpProbe);
            DescrPin(lTable, 26, DalroRa.InputFuncs.inpTHOn);
            DescrPin(lTable, 27, DalroRa.InputFuncs.inpTHUp);
            DescrPin(lTable, 28, DalroRa.InputFuncs.inpTHDown);

            DescrPinOut(lDbg, 1, DalroRa.OutputFuncs.outEn1);
            DescrPinOut(lDbg, 2, DalroRa.OutputFuncs.outEn2);
            DescrPinOut(lDbg, 3, DalroRa.OutputFuncs.outEn3);
            DescrPinOut(lDbg, 4, DalroRa.OutputFuncs.outEn4);
            DescrPinOut(lDbg, 5, DalroRa.OutputFuncs.outEn5);
            DescrPinOut(lDbg, 6, DalroRa.OutputFuncs.outEn6);
            DescrPinOut(lDbg, 15, DalroRa.OutputFuncs.outCurrent);
            DescrPinOut(lDbg, 13, DalroRa.OutputFuncs.outChgPump1);
            DescrPinOut(lDbg, 14, DalroRa.OutputFuncs.outChgPump2);

            // Step outputs are keyed by the enum value 10 + axis and dir outputs by 16 + axis;
            // each needs Enabled plus a nonzero line and port, and the two are checked separately.
            for (i = 0; i < MACHPLUGIN_MAX_AXIS_CNT; i++)
            {
                if ((this.fFaceData->Control[i].Enabled != 0) && (this.fFaceData->Control[i].StepLine > 0) && (this.fFaceData->Control[i].StepPort > 0))
                {
                    lDbg.Add((DalroRa.OutputFuncs)(10 + i),
                        new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Control[i].StepPort - 1, this.fFaceData->Control[i].StepLine - 1, this.fFaceData->Control[i].StepInverted != 0));
                }
                if ((this.fFaceData->Control[i].Enabled != 0) && (this.fFaceData->Control[i].DirLine > 0) && (this.fFaceData->Control[i].DirPort > 0))
                {
                    lDbg.Add((DalroRa.OutputFuncs)(16 + i),
                        new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Control[i].DirPort - 1, this.fFaceData->Control[i].DirLine - 1, this.fFaceData->Control[i].DirInverted != 0));
                }
            }

            // The spindle lives in Control[6]; its step pin is registered under both outPWM and
            // outSpinStep with the same descriptor.
            if (this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].Enabled != 0)
            {
                if ((this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepLine > 0) && (this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepPort > 0))
                {
                    lDbg.Add(DalroRa.OutputFuncs.outPWM,
                        new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepPort - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepLine - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepInverted != 0));
                    lDbg.Add(DalroRa.OutputFuncs.outSpinStep,
                        new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepPort - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepLine - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].StepInverted != 0));
                }
                if ((this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].DirLine > 0) && (this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].DirPort > 0))
                {
                    lDbg.Add(DalroRa.OutputFuncs.outSpinDir,
                        new DalroRa.PinDescriptor(DalroRa.PinDescriptor.Direction.dirOutput, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].DirPort - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].DirLine - 1, this.fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].DirInverted != 0));
                }
            }

            fDevC.PinConfig(lTable, lDbg);
        }


        /// <summary>
        /// Only the managed path releases the device; this class has no finalizer.
        /// </summary>
        protected virtual void Dispose(bool aDisposing)
        {
            if (aDisposing)
                ReleaseDevice();
        }
        /// <summary>
        /// Goes through Dispose(true), which disconnects the device controller.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        static MachineController()
        {
            MACHPLUGIN_FIRST_CODE = 802;
            MACHPLUGIN_LAST_CODE = 818;
            MACHPLUGIN_FULL_MASK = 0xFFFFFF;
            MACHPLUGIN_STRINGS_CNT = 20;
            MACHPLUGIN_MAX_INDEX = 15;
            MACHPLUGIN_LINEAR_AXIS_CNT = 3;
        }

        /// <summary>
        /// Stores the host pointers and device controller, and resets every flag to its starting
        /// value. It then loads localized messages from this assembly, creates the THC helper and
        /// the security manager, and subscribes HandleChangeCC to status changes only when security
        /// management is needed.
        /// </summary>
        public unsafe MachineController(i* faceData, u* commonMem, ConfigBlock* compMem, t* extMem,
            DalroRa.DevCtl aDevCtl, int aConfigNumber, int aChannel)
        {
            fFaceData = faceData;
            fCommonData = commonMem;
            fConstData = compMem;
            fExtData = extMem;
            fDevC = aDevCtl;
            fConfigNumber = aConfigNumber;
            fChannel = aChannel;

            fLastEStopTime = DateTime.Now;
            fJogRate = 0;
            fOutputs = 0;
            fPWMOut = 0;
            fSpinStep = 0;
            fWasPulsed = false;
            fWasHoming = false;
            fInitializating = false;
            fEstopIsFixed = false;
            fCalibrationStep = 0;
            fCalibrationOldProgress = 0;
            fWasSimulated = false;
            fContactState = true;
            fIsPaused = false;
            fFinePos = false;
            fCanProbe = false;
            fNeedLoadProgram = false;
            fNeedOnLineSync = false;
            fSMAction = SecManager.ActionType.Unknown;
            fClearM6 = true;
            fWasStarting = true;
            fWasReset = false;
            fSecManagementContinuous = false;
            fJustSent = false;
            fWasRestarted = true;
            fNeedEveryCommand = true;
            fWasUnknownError = false;
            fWasLimiting = false;
            fWasPartialBlock = false;
            fWasEStop = false;
            fWorkingChanged = false;
            fWasRebaseEvent = false;
            fResetDebugStatus = false;
            fNeedHomingCheck = true;
            fHomingStarted = false;
            fDurationLimit = 0;
            fDurationTotal = 0;

            // загрузка сообщений на нужном языке
            fResMan = new System.Resources.ResourceManager("PLMachPlugin.Messages", GetType().Assembly);

            // класс для адекватной обработки THC
            fTHControl = new ZennoRix.THC.THCControl(false, "");

            // Для установки соединения с Security сервером
            fSecManager = new SecManager();
            fCompletedM = new bool[MACHPLUGIN_MAX_AXIS_CNT];
            fHomingSingalSensed = new bool[MACHPLUGIN_MAX_AXIS_CNT];

            for (int i = 0; i < MACHPLUGIN_MAX_AXIS_CNT; i++)
                fHomingSingalSensed[i] = false;

            // fSecManagerActive also gates the stop reporting in HandleControlCode.
            if (fSecManager.SecManagementNeeded())
            {
                fSecManagerActive = true;
                fSecManager.OnMachineStatusChanged += HandleChangeCC;
            }
            else
            {
                fSecManagerActive = false;
            }
        }


        /// <summary>
        /// Reached from Dispose; unlike Disconnect, it lets exceptions from the controller
        /// propagate.
        /// </summary>
        private void ReleaseDevice()
        {
            fDevC.Disconnect();
        }

        public DalroRa.DevCtl GetDeviceControl()
        {
            return fDevC;
        }

        /// <summary>
        /// Opens the device; if that fails it posts a halting message and returns. Otherwise it
        /// flushes held packets and runs ConfigDev, and if ConfigDev fails it disconnects and posts
        /// a halting message. It then clears the duration limit and removes the trajectory log
        /// folder, ignoring any error. The finally block runs even after the early return.
        /// </summary>
        public unsafe void Connect()
        {

            try
            {
                fWorkingChanged = false;
                fWasRebaseEvent = false;
                if (!fDevC.Connect())
                {
                    DebugMessage(fResMan.GetString("statInitFail"), true);
                    return;
                }

                fDevC.FlushHoldingPackets();
                if (!ConfigDev())
                {
                    fDevC.Disconnect();
                    DebugMessage(fResMan.GetString("statInitFail"), true);
                }

                fDurationLimit = 0;

                try
                {
                    // The path is relative to the process's current directory and the folder is
                    // deleted recursively.
                    if (System.IO.Directory.Exists("Logs//DebugTrajectories"))
                        System.IO.Directory.Delete("Logs//DebugTrajectories", true);
                }
                catch (System.Exception) { }
            }
            catch (ZennoRix.Devices.EMediaException e)
            {
                fDevC.Disconnect();
                DebugMessage(fResMan.GetString("statInitFail") + ": " + MDeviceException(e), true);
            }
            finally
            {
                // Copies the halt flag into the emergency-stop pin's Debug field, but only when
                // that pin is active and not locked.
                if ((this.fFaceData->Debug_Pins[Dbg_EStop].Active != 0) && (this.fFaceData->Debug_Pins[Dbg_EStop].Locked == 0))
                {
                    this.fFaceData->Debug_Pins[Dbg_EStop].Debug = this.fFaceData->Debug_Flags[0];
                }
                fSMAction = SecManager.ActionType.Unknown;
            }
        }

        /// <summary>
        /// Any exception raised while disconnecting is swallowed.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                fDevC.Disconnect();
            }
            catch (System.Exception) { }
        }

        public void SetChannel(int aChannel)
        {
            fChannel = aChannel;
        }

        public void SetMachineIndex(int aMachineIndex)
        {
            fConfigNumber = aMachineIndex;
        }

        /// <summary>
        /// A positive value sets the jog rate, multiplied by 1000 unless DoubleFeedrate is nonzero,
        /// and sets Option_Mask to 1. Example: 1.5 gives 1500, or 1 when DoubleFeedrate is set,
        /// since the cast truncates. Zero or a negative value clears both, which is needed before
        /// StopJog or HomeAxis can pass AllStopped.
        /// </summary>
        public unsafe void SetJogRate(double pplValue)
        {
            if (pplValue > 0)
            {
                if (this.fCommonData->DoubleFeedrate == 0)
                    fJogRate = (int)(pplValue * 1000);
                else
                    fJogRate = (int)pplValue;
                this.fFaceData->Option_Mask = 1;
            }
            else
            {
                fJogRate = 0;
                this.fFaceData->Option_Mask = 0;
            }
        }

        /// <summary>
        /// Starts homing only for an axis whose AxisActive is zero, and only when the machine is
        /// stopped and the axis is idle; otherwise it posts a non-halting message. The home offset
        /// in steps is HomeCoord * Unit_mul / 100 * StepsPerUnitN, truncated and negated when
        /// Home_Direction is set. Example: 10 * 100 / 100 * 200 = 2000 steps, which becomes -2000
        /// with Home_Direction set.
        /// </summary>
        public unsafe void HomeAxis(short aMachAxis)
        {
            int axis, value;

            if (fDevC.State == null)
                return;

            if (0 != this.fFaceData->Control[aMachAxis].AxisActive)
                return;

            if (AllStopped() && (fDevC.State.AxisState[aMachAxis] == AxisStates.axisIdle))
            {
                axis = aMachAxis;
                var homingCoord = fCommonData->HomeCoord[axis] * fCommonData->Unit_mul[axis] / 100.0;
                value = (int)(homingCoord * fCommonData->StepsPerUnitN[axis]);
                if (0 != this.fCommonData->Home_Direction[aMachAxis])
                    value = -value;
                // These flags and Mread_PosLimits are written before HomeStart, so they remain set
                // even if HomeStart throws.
                fHomingStarted = true;
                fNeedHomingCheck = true;
                fCommonData->Mread_PosLimits = 0x0100000000000000;
                try
                {
                    // The mask also includes linked axes, and both speed and offset are signed for
                    // reversed axes.
                    fDevC.HomeStart(AxisSet(axis), fFaceData->Home_Speed[aMachAxis] * LocalAxisState(aMachAxis),
                        value * LocalAxisState(aMachAxis));
                    this.fCommonData->StartHomingAxis = 0;
                    fCanProbe = false;
                    fWasHoming = true;
                }
                catch (ZennoRix.Devices.EMediaException e)
                {
                    fDevC.Disconnect();
                    DebugMessage(fResMan.GetString("statCommFail") + ": " + MDeviceException(e), true);
                }
            }
            else
            {
                DebugMessage(fResMan.GetString("statHomeDiabled"), false);
            }
        }

        /// <summary>
        /// Returns without acting while the axis this one is linked to is busy or has sensed its
        /// homing signal. Otherwise, when this axis is jogging or idle and AllStopped holds, it
        /// clears the homing-sensed flags for the axis and its linked axes and stops them. Example:
        /// axis 0 with axis 4 linked gives mask 0x11, so both flags are cleared and StopAxes(0x11)
        /// is sent.
        /// </summary>
        public void StopJog(short aMechAxis)
        {
            int axis, value;

            if (fDevC.State == null)
                return;

            axis = NonBase(aMechAxis);
            if ((axis >= 0) && ((fDevC.State.AxisState[axis] != AxisStates.axisIdle) || fHomingSingalSensed[axis]))
                return;

            EventRouter("JogOff()");
            if ((fDevC.State.AxisState[aMechAxis] == AxisStates.axisJogging) ||
               (fDevC.State.AxisState[aMechAxis] == AxisStates.axisIdle))
            {
                if (AllStopped())
                {
                    try
                    {
                        value = (int)AxisSet(aMechAxis);
                        CorrectHomingSetup(value, false);
                        fDevC.StopAxes((uint)value);
                    }
                    catch (ZennoRix.Devices.EMediaException e)
                    {
                        fDevC.Disconnect();
                        DebugMessage(fResMan.GetString("statCommFail") + ": " + MDeviceException(e), true);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the code value. 4 zeroes the spindle outputs, 7 re-runs ConfigDev, 65535
        /// or -1 stops the axes and may report the stop to the security manager, and 3 or 5
        /// recompute the spindle output from the common block. Each value matches a single branch.
        /// </summary>
        public unsafe void HandleControlCode(int aWhich)
        {
            double speed;

            if (aWhich == 4)
            {
                fPWMOut = 0;
                fSpinStep = 0;
            }
            if (aWhich == 7)
            {
                ConfigDev();
            }

            if ((aWhich == 65535) || (aWhich == -1))
            {
                if (fDevC.Connected)
                {
                    try
                    {
                        fDevC.StopAxes(0x00FF);
                        // fWasUnknownError is set and then cleared on a prohibited-work error, so
                        // exactly one of the two stop messages is sent.
                        if (IsGCodeRunning() && fSecManagerActive)
                        {
                            fNeedEveryCommand = true;
                            fWasUnknownError = true;
                            if (fConnectionError == DalroRa.Packets.Errors.errWorkProhibited)
                            {
                                fSecManager.GcodeStopExecuting(fResMan.GetString("statRecIncorrectCode"));
                                DebugMessage(fResMan.GetString("statRecIncorrectCode"), false);
                                fWasUnknownError = false;
                            }
                            if (fWasUnknownError)
                            {
                                fSecManager.GcodeStopExecuting(fResMan.GetString("statExStop"));
                                DebugMessage(fResMan.GetString("statExStop"), false);
                            }
                        }
                    }
                    catch (ZennoRix.Devices.EMediaException e)
                    {
                        fDevC.Disconnect();
                        DebugMessage(fResMan.GetString("statCommFail") + ": " + MDeviceException(e), true);
                    }
                }
            }

            if ((aWhich == 3) || (aWhich == 5))
            {
                if (0 == this.fCommonData->Spindle)
                {
                    fPWMOut = 0;
                    fSpinStep = 0;
                }
                else
                    if (0 != this.fCommonData->Step_Dir_Chng)
                    {
                        // PWM mode clamps SpindleSpeed to the range 0 to 1 and scales it to a
                        // percentage. Example: 0.756 gives 75 and 1.3 gives 100.
                        speed = this.fCommonData->SpindleSpeed;
                        if (speed > 1)
                            speed = 1;
                        if (speed < 0)
                            speed = 0;
                        fPWMOut = (int)(speed * 100);
                        fSpinStep = 0;
                    }
                else
                {
                    // Step mode gives SpindleSpeed * Step_rev / 2048, negated when
                    // SpindleDirection is positive. Example: 1000 * 4096 / 2048 = 2000, which
                    // becomes -2000.
                    if (fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].Enabled != 0)
                        fSpinStep = (int)(this.fCommonData->SpindleSpeed *
                            fFaceData->Control[MACHPLUGIN_SPINDLE_AXIS].Step_rev
                            / 2048.0);
                    else
                        fSpinStep = 0;
                    fPWMOut = 0;
                    if (fCommonData->SpindleDirection > 0)
                        fSpinStep = -fSpinStep;
                }
            }
        }


        /// <summary>
        /// Returns the partial-block and every-command flags to their constructor values.
        /// </summary>
        public void ResetJobFlags()
        {
            fWasPartialBlock = false;
            fNeedEveryCommand = true;
        }

        public void OnAxisEvent(short aChannel)
        {
        }
    }
}
