/*
 * Describes one PLC pin by direction, port, pin number and whether its level is inverted; the
 * constructor simply stores all four values unchanged.
 */
namespace DalroRa
{
    //
    // PLC descriptors
    // 
    public class PinDescriptor
    {
        public enum Direction
        {
            dirInput = 0,
            dirOutput = 1
        }


        public Direction mDir;
        public int mPort;
        public int mPin;
        public bool mInverted;


        public PinDescriptor (PinDescriptor.Direction aDir, int aPort, int aPin, bool aInverted)
        {
            mDir = aDir;
            mPort = aPort;
            mPin = aPin;
            mInverted = aInverted;
        }
    }
}
