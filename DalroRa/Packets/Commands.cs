namespace DalroRa.Packets
{
    /// <summary>
    /// Command codes at byte 2 of every packet the host sends to a controller.
    /// </summary>
    public enum Commands : byte
    {
        cmdTrajectory = 1,
        cmdReset,
        cmdSetOutputs,
        cmdJog,
        cmdHome,
        cmdProbe,
        cmdStopMoving,
        cmdEStop,
        cmdCoords,
        cmdCfgAxesIO,
        cmdSoftLimCfg,
        cmdSoftLimCtl,
        cmdPinconfig,
        cmdHLEnable,
        cmdEthParm,
        cmdEthParmBCast,
        cmdBootloader,
        cmdLockDeviceBCast,
        cmdTHC,
        cmdTHCVoltage,
        cmdBacklash,
        cmdFRO,
        cmdDrvPWMs,
        cmdFeatures,
        cmdJumpOnPierce
    }

    /// <summary>
    /// Error codes at byte 6 of a state packet whose error flag is set.
    /// </summary>
    public enum Errors : byte
    {
        errUnknown = 0,
        errEStopCmd,
        errBufIsFull,
        errWrongParam,
        errUnsuppCmd,
        errLink,
        errSpeedOvershoot,
        errEStopInt,
        errHardLimit,
        errSoftLimit,
        errEStopExt,
        errInvalidState,
        errWorkProhibited
    }
}
