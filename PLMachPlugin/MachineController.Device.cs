using System;
using System.Threading;
using SecureManagement;

namespace App.Data
{
    public unsafe partial class MachineController
    {
        /// <summary>
        /// Sends the connected device the pin map from the shared memory, lifts the e-stop a new
        /// pin map sets, sends the coordinates and the outputs and clears the debug pins; then
        /// waits out the connecting window for the device's state. False when no valid state came.
        /// </summary>
        private bool ConfigDev()
        {
            if (fDevC.DeviceOpen == null)
                return false;
            fInitializating = true;
            PostCreate();
            fDevC.HLEnable();
            SyncCoord();
            SyncOutput();
            ClearDbgPins();
            while (!fDevC.Connected && fDevC.Connecting)
            {
                if (!fDevC.UpdateState())
                    Thread.Sleep(10);
            }
            fInitializating = false;
            return fDevC.Connected;
        }

        /// <summary>
        /// A program runs when one is loaded and the device is executing a job (moving or paused).
        /// </summary>
        private bool IsGCodeRunning()
        {
            return (0 != fCommonData->GcodeLoaded) && (fDevC.State != null) &&
                ((fDevC.State.Job == DalroRa.DevJobs.jobMoving) || (fDevC.State.Job == DalroRa.DevJobs.jobPaused));
        }

        /// <summary>
        /// The security manager's status: a new job clears an earlier refusal; a refusal marks the
        /// work prohibited and stops the machine.
        /// </summary>
        private void HandleChangeCC(MachineStatus aStatus)
        {
            if (aStatus == MachineStatus.StartNewJob)
                fConnectionError = DalroRa.Packets.Errors.errUnknown;
            else if (aStatus == MachineStatus.WorkProhibited)
            {
                fConnectionError = DalroRa.Packets.Errors.errWorkProhibited;
                HandleControlCode(65535);
            }
        }

        /// <summary>
        /// The host's periodic call: reads the device state, drops the packets the device has
        /// confirmed and sends the others again, sends the outputs to a connected device, asks the
        /// security manager about a newly loaded program and acknowledges a shown debug message.
        /// </summary>
        public void Update()
        {
            fDevC.UpdateState();
            fDevC.SendHoldingPackets();
            if (fDevC.Connected)
                SyncOutput();
            if (GCodeFileLoaded() && fSecManagerActive)
                FillSMPacket(SecManager.ActionType.GCode, fCurGCodeFile, fDevC.DeviceOpen);
            ClearDebugStatus();
        }
    }
}
