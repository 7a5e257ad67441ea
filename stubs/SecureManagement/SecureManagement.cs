// Stand-in for the client of the security server (SecureManagement), which the plug-in asks for
// permission before a program or MDI command runs and to which it reports stops. The server
// can't be had: the licence that would say whether a machine is managed can't be read, so
// management is always needed, and every request is refused. The refusal comes back as the
// server's answer would, through OnMachineStatusChanged on another thread once the request has
// gone out (the caller finishes its request after the call returns).
using System;
using System.Threading.Tasks;
using ZennoRix.Devices;

namespace SecureManagement
{
    public enum MachineStatus
    {
        StartNewJob,
        WorkProhibited
    }

    public delegate void MachineStatusChangedHandler(MachineStatus aStatus);

    public class SecManager
    {
        private const int AnswerMs = 50;

        public enum ActionType
        {
            Unknown,
            GCode,
            MDI
        }

        public event MachineStatusChangedHandler OnMachineStatusChanged;

        public bool SecManagementNeeded()
        {
            return true;
        }

        public void AskServerPermition(ActionType aAction, string aFile, DevDescr aDevice)
        {
            Refuse();
        }

        public void SendMDIcommand(ActionType aAction, string aCommand, DevDescr aDevice)
        {
            Refuse();
        }

        public void GcodeStopExecuting(string aReason)
        {
            Console.Error.WriteLine("SecManager: no security server, stop not reported: " + aReason);
        }

        private void Refuse()
        {
            Task.Delay(AnswerMs).ContinueWith(_ => OnMachineStatusChanged?.Invoke(MachineStatus.WorkProhibited));
        }
    }
}
