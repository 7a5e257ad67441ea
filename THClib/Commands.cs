namespace ZennoRix.THC
{
    /// <summary>Command byte (offset 4) of the packets exchanged with the THC unit.</summary>
    public enum Commands : byte
    {
        CMD_SET_VOLTAGE = 1,
        CMD_CONTROL = 2,
        CMD_CALIBRATION = 3,
        CMD_CALIBRATION_GET = 4,
        CMD_BOOTLOADER = 5,
        CMD_DISCOVER = 6,
        CMD_CALIBRATION_TAB_SET = 7,
        CMD_SUBSCRIBE = 8,
        CMD_UNSUBSCRIBE = 9,
        CMD_CHANGE_IP = 10
    }

    public delegate void SearchCallback();
}
