/*
 * What ParseResponse returns for a version reply: the firmware version.
 */
using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
    public class ResultVersion
    {
        public FlashVer version;


    }
}
