/*
 * Packs a pin descriptor into one index byte as port times 17 plus pin, with bit 7 marking
 * inversion, and unpacks it again; state parsing reuses the inherited parser and, for a valid
 * state, adds the ADC value and MPG position and velocity.
 */
using System;
using ZennoRix.Tools;
using DalroRa;
using DalroRa.Packets;


namespace DalroRa.Parsers
{
    // PLCME3 parser
    public class Parser_PLCME3 : Parser_CYDEZO4x
    {
        public override int Pin2Index(PinDescriptor Pin) 
        { return (Pin.mPort * 17) + Pin.mPin | (Pin.mInverted ? 0x80 : 0x00); }
        public override PinDescriptor Index2Pin(int Index, PinDescriptor.Direction dir) 
        { 
           var Pin = new PinDescriptor(dir, 0, 0, (Index & 0x80) != 0);
           Index &= 0x7F; 
           // Example: index 0xA7 (167) is inverted, 167 & 0x7F = 39, port 39 / 17 = 2, pin 39 - 34
           // = 5.
           Pin.mPort = Index / 17;
           Pin.mPin = Index - Pin.mPort * 17;
           Pin.mDir = dir; 
           return Pin; 
        }
        public override DevState ParseState(byte[] aData)
        {
            DevState aDS = ParseState(aData, 90);
            if (aDS != null && aDS.Valid)
            {
                aDS.ADCVal = (Int32)Convertor.ToUInt32(aData, 76);
                aDS.MPGPos = Convertor.ToUInt32(aData, 80);
                aDS.MPGVel = Convertor.ToUInt32(aData, 84);
            }

            return aDS;
        }
    }
}
