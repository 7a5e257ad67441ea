namespace DalroRa
{
    /// <summary> Job of the controller, byte 3 of a state packet </summary>
    public enum DevJobs
    {
        jobIdle = 0,
        jobMoving = 1,
        jobEStop = 2,
        jobPaused = 3
    }

    /// <summary> State of one axis, three bits per axis in a state packet </summary>
    public enum AxisStates
    {
        axisIdle = 0,
        axisJogging = 1,
        axisHomeing = 2,
        axisProbing = 3,
        axisUnknown
    }

    /// <summary> Input functions; the value is the slot after the '/' marker of a pin configuration packet </summary>
    public enum InputFuncs
    {
        inpEmergency = 0,
        inpXLoLim, inpXHiLim,
        inpYLoLim, inpYHiLim,
        inpZLoLim, inpZHiLim,
        inpALoLim, inpAHiLim,
        inpBLoLim, inpBHiLim,
        inpCLoLim, inpCHiLim,
        inpXHome, inpYHome, inpZHome, inpAHome, inpBHome, inpCHome,
        inpProbe,
        inpTHOn, inpTHUp, inpTHDown
    }

    /// <summary>
    /// Output functions; the value plus 23 is the slot of a pin configuration packet. Step pins of
    /// axes 0..5 are 10 + axis, direction pins 16 + axis.
    /// </summary>
    public enum OutputFuncs
    {
        outEn1 = 0, outEn2, outEn3, outEn4, outEn5, outEn6,
        outChgPump1 = 6, outChgPump2,
        outCurrent = 8,
        outPWM = 9,
        outStep1 = 10, outStep2, outStep3, outStep4, outStep5, outStep6,
        outDir1 = 16, outDir2, outDir3, outDir4, outDir5, outDir6,
        outSpinStep = 22,
        outSpinDir = 23
    }
}
