/*
 * Converts PLC230 pins to one-byte indices and back, and builds the drive PWM packet. Port 1 pins
 * are numbered from 5, and bit 7 flags an inverted pin.
 */
using System;
using ZennoRix.Tools;
using DalroRa;
using DalroRa.Packets;


namespace DalroRa.Parsers
{
    // PLC230 parser
    public class Parser_PLC230 : Parser_CYDEZO4x
    {
        protected const int DRVPWM_LENGTH = 19;     // Length of DrvPWMs packet

        /// <summary>
        /// Example: port 1, pin 2, inverted gives (2 + 5) | 0x80 = 0x87.
        /// </summary>
        public override int Pin2Index(PinDescriptor Pin) 
        { return ((Pin.mPort > 0 ? Pin.mPin + 5 : Pin.mPin) | (Pin.mInverted ? 0x80 : 0x00)); }
        public override PinDescriptor Index2Pin(int Index, PinDescriptor.Direction dir) 
        { 
            PinDescriptor Pin = new PinDescriptor(dir, 0, 0, (Index & 0x80) != 0);

            // Strips the inversion flag so the range check sees only the pin number.
            Index &= 0x7F; 

            if (Index < 5)
            {
                Pin.mPort = 0;
                Pin.mPin = Index;
            }
            else
            {
                Pin.mPort = 1;
                Pin.mPin = Index - 5;   
            }

            Pin.mDir = dir;
            return Pin; 
        }

        public override Byte[] CreatePLC230Ctl(UInt32[] VREF, UInt32[] VPFD, UInt32[] dividers, uint half_curr_mask)
        {
            Byte[] packet = null;
            int i;
            
            // Each array needs at least four values; their low bytes fill offsets 4 to 15, then
            // the mask's low byte goes at 16.
            packet = CreateHeader(DRVPWM_LENGTH, Commands.cmdDrvPWMs);
            for (i = 0; i < 4; i++)
            {
                packet[4 + i] = (byte)VREF[i];
                packet[8 + i] = (byte)VPFD[i];
                packet[12 + i] = (byte)dividers[i];
            }
            packet[16] = (byte)half_curr_mask;
            
            return packet;
        }
    }
}
