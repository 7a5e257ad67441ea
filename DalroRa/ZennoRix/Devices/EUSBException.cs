/*
 * Defines a USB media exception built from an error case and message text.
 */
namespace ZennoRix.Devices
{
    public class EUSBException : EMediaException
    {
        public EUSBException(ExCases aCase, string aMessage) : base(aMessage, aCase) { }
    }
}
