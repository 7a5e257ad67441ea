/*
 * Builds command packets for a motion controller and decodes its status packets. Every packet has
 * the same layout: a 16-bit length in bytes 0-1 that counts the whole packet, a command code in
 * byte 2, an index or state byte in byte 3, a payload from byte 4, and a 2-byte CRC16 tail. Each
 * Create method sizes the array from a length constant, writes the header through CreateHeader and
 * fills payload offsets that match that constant. Only some builders call AddCRC themselves;
 * SetIndex writes byte 3 and then recomputes the tail, so a packet's CRC covers the index it
 * carries. ParseState checks length, CRC and firmware version before reading fixed offsets into a
 * DevState.
 */
using System;
using System.Collections;
using System.Globalization;

using DalroRa.Packets;
using ZennoRix.Tools;
using ZennoRix.THC;

using PinDescriptor = DalroRa.PinDescriptor;
using Commands = DalroRa.Packets.Commands;

namespace DalroRa.Parsers
{
    /// <summary>
    /// Holds one CRCTool that is set up in the constructor and shared by AddCRC and ParseState, so
    /// every method that writes or checks a CRC relies on the constructor having run.
    /// </summary>
    public class Parser_CYDEZO4x: IParser
    {
        //--------------------------------------------------
        // Constants
        //--------------------------------------------------
        protected const int STAT_LENGTH        = 78;
        /// <summary>
        /// The status layout holds six axes and three ports; the loops and arrays below use these
        /// counts to size and fill per-axis and per-port fields.
        /// </summary>
        protected const int AXES_CNT           = 6;
        protected const int PORT_CNT           = 3;
        /// <summary>
        /// The CRC16 tail is the last two bytes of every packet; AddCRC and AddTrajectory subtract
        /// this size to find where the payload ends.
        /// </summary>
        protected const int CRC_TAIL_SIZE      = 2;

        //--------------------------------------------------
        // CYDEZO-4x packet sizes
        //--------------------------------------------------

        protected const int EMPTY_LENGTH       = 0+6;

        /// <summary>
        /// Each length is EMPTY_LENGTH (4 header bytes plus the 2-byte CRC) plus the payload, so
        /// SET_OUT_LENGTH is 6 + 12 + 4 + 1 = 23: three port words, a spindle velocity word and a
        /// PWM byte.
        /// </summary>
        protected const int SET_OUT_LENGTH     = EMPTY_LENGTH + 4*3 + 4 + 1;
        protected const int JOG_LENGTH         = EMPTY_LENGTH + 4 +1;
        protected const int HOME_LENGTH        = EMPTY_LENGTH + 4+4 +1;
        /// <summary>
        /// 6 + 4 + 48 + 1 = 59 bytes: a frequency word, six distances, six accelerations and an
        /// axis byte; the CRC then sits at bytes 57-58.
        /// </summary>
        protected const int PROBE_LENGTH       = EMPTY_LENGTH + 4 + 6*(4+4) + 1;
        protected const int STOP_LENGTH        = EMPTY_LENGTH + 1;
        /// <summary>
        /// 6 + 4 + 48 + 12 + 4 + 1 = 75 bytes, which matches the offsets CreateReset walks through
        /// with its running offset k, ending at byte 72.
        /// </summary>
        protected const int RESET_LENGTH       = EMPTY_LENGTH + 4 + AXES_CNT*(4+4) + PORT_CNT*4 + 4 + 1;

        /// <summary>
        /// Six signed 32-bit positions at bytes 4..27, with the CRC at 28-29.
        /// </summary>
        protected const int COORD_LENGTH       = EMPTY_LENGTH + AXES_CNT * 4;

        protected const int SOFTLIMCFG_LENGTH  = EMPTY_LENGTH + 1 + 4 + 4;

        protected const int SOFTLIMCTL_LENGTH  = EMPTY_LENGTH + 1;

        protected const int CONF_SD_LENGTH     = 24;
        /// <summary>
        /// 6 + 1 + 23 + 24 = 54 bytes: a '/' marker byte, 23 input-function slots and 24
        /// output-function slots, used by CreatePinConfig.
        /// </summary>
        protected const int CONF_PINS_LENGTH   = EMPTY_LENGTH + 1 + 23 + 24;
        protected const int CONF_ETH_LENGTH    = EMPTY_LENGTH + 4 + 4 + 4;
        protected const int CONF_ETH_BCAST_LENGTH    = EMPTY_LENGTH + 4 + 4 + 4 + 4 + 4;
        protected const int CONF_BOOTLOADER_BCAST_LENGTH    = EMPTY_LENGTH + 4; //Bootloader broadcast
        protected const int CONF_DEVLOCK_BCAST_LENGTH = EMPTY_LENGTH + 4;
        protected const int CONF_THC_LENGTH    = EMPTY_LENGTH + 4 + 4 + 4;
        /// <summary>
        /// Seven 32-bit words: a fixed-point coefficient followed by six unsigned settings.
        /// </summary>
        protected const int CONF_THC_VOLTAGE_LENGTH = EMPTY_LENGTH + 7*4;
        /// <summary>
        /// Written without EMPTY_LENGTH but equal to it plus six axis words, giving 30 bytes.
        /// </summary>
        protected const int CONF_BACKLASH_LENGTH = 6 + 4*6; //Backlash parameters

        protected const int CONF_FRO_LENGTH    = EMPTY_LENGTH + 1;

        protected const int HLE_LENGTH         = EMPTY_LENGTH;

        /// <summary>
        /// The trajectory header is 4 header bytes, one count byte and a 32-bit index; it also
        /// counts the 2-byte CRC, so AddTrajectory subtracts CRC_TAIL_SIZE to find where items
        /// begin.
        /// </summary>
        protected const int TRAJ_BASE_LENGTH   = 6 + 4 + 0;
        /// <summary>
        /// One trajectory item is six 32-bit deltas, one for each axis.
        /// </summary>
        protected const int TRAJ_ITEM_LENGTH   = 6*4;

        /// <summary>
        /// Carries a jump step count and a velocity word, 14 bytes in total.
        /// </summary>
        protected const int JUMP_PIERCE_LENGTH = EMPTY_LENGTH + 4 + 4;

        //Signature of the UDP broadcast packets
        protected const int cUDPBCastSignature = 0x57AABBCC;

        //--------------------------------------------------
        // Implementation
        //--------------------------------------------------
        protected CRCTool mCRCTool;

        public Parser_CYDEZO4x()
        {
            // The CRC table must be built before any AddCRC or ParseState call, because both go
            // through mCRCTool.
            mCRCTool = new CRCTool();
            mCRCTool.Init(CRCTool.CRCCode.CRC16);
        }


        //Convert pin descriptor to interface index
        public virtual int Pin2Index(PinDescriptor Pin)
        {
            // Packs a pin into one byte: ports are laid out one after another starting at 0, 17
            // and 23, and bit 7 carries the inversion flag. For example, port 1 pin 3 inverted
            // gives 3 + 17 = 20 = 0x14, and OR 0x80 gives 0x94.
            int res;
            switch(Pin.mPort)
            {
                case 0:
                    res = Pin.mPin;
                    break;

                case 1:
                    res = Pin.mPin + 17;
                    break;

                case 2:
                    res = Pin.mPin + 17 + 6;
                    break;

                // An unknown port gives 0xFF, which stays 0xFF after the inversion bit is ORed in.
                default:
                    res = 0xFF;
                    break;
            }

            return res | (Pin.mInverted ? 0x80 : 0);
        }


        public virtual PinDescriptor Index2Pin(int Index, PinDescriptor.Direction dir)
        {
            // Reverses Pin2Index: bit 7 becomes the inverted flag before it is masked off, and the
            // remaining index is shifted down port by port. For example, 0x94 becomes inverted
            // with index 20; 20 > 17 moves it to port 1 with 3 left, and 3 is not above 6, so the
            // result is port 1 pin 3.
            PinDescriptor res = new PinDescriptor(dir, 0, 0, (Index & 0x80) != 0);
            Index &= 0x7F;

            res.mDir = dir;
            res.mPort = 0;

            if(Index > 17)
            {
                res.mPort++;
                Index -= 17;

                if(Index > 6)
                {
                    res.mPort++;
                    Index -= 6;
                }
            }

            res.mPin = Index;

            return res;
        }


        public DalroRa.Packets.Commands GetCommand(byte[] aData)
        {
            // The command code is byte 2 of every packet, for received data and for packets built
            // by CreateHeader alike.
            return (Commands)aData[2];
        }

        /// <summary>
        /// Reads the length low byte first, so bytes 0x4E, 0x00 give 78, the status packet size.
        /// </summary>
        public int GetLength(byte[] aData)
        {
            // The length is 16 bits, low byte first.
            return aData[0] + (aData[1] << 8);
        }

        private void SetLength(byte[] aData, ushort aLen)
        {
            Convertor.UInt16ToArray(aLen, aData, 0);
        }

        private void SetCommand(byte[] aData, Commands aCmd)
        {
            aData[2] = (byte)aCmd;
        }

        public byte GetIndex(byte[] aData)
        {
            return aData[3];
        }

        /// <summary>
        /// Stamps the index into byte 3 and then recomputes the CRC, because the tail covers byte
        /// 3. Builders that return without AddCRC get their CRC here.
        /// </summary>
        public byte[] SetIndex(byte[] aData, byte aIndex)
        {
            aData[3] = aIndex;
            return AddCRC(aData);
        }


        /// <summary>
        /// The array comes back zero-filled apart from the length and command bytes; callers write
        /// the payload from byte 4 and leave the last two bytes for the CRC.
        /// </summary>
        protected byte[] CreateHeader(ushort aLen, Commands aCmd)
        {
            byte[] res = new byte[aLen];
            SetCommand(res, aCmd);
            SetLength(res, aLen);
            return res;
        }


        /// <summary>
        /// Virtual so that a subclass can expect a different status length; the base expects the
        /// 78-byte layout.
        /// </summary>
        public virtual DevState ParseState(byte[] aData)
        {
            return ParseState(aData, STAT_LENGTH);
        }


        public DevState ParseState(byte[] aData, uint aExpectedPackLength)
        {
            // The packet is rejected with EParser when it is shorter than 52 bytes, when its
            // length field differs from the array length, or when the CRC computed over the whole
            // packet, tail included, is not zero.
            uint l = (uint)aData[0] + (((uint)aData[1]) << 8);       //Length of the received packet

            //Basic validation
            if(l < 52 || l != aData.Length || mCRCTool.crctablefast(aData) != 0)
                throw new EParser("Invalid status packet size");

            DevState s = new DevState();                           //New device state
            s.RecvTime = DateTime.Now;
            // The version is read before the length and version checks, so an invalid DevState
            // still reports which firmware sent it.
            s.Version = Convertor.ToUInt32(aData, 48);

            // A packet that passed the CRC check but has a length other than aExpectedPackLength,
            // or a version whose high 16 bits are below 0x0200, returns Valid = false with no
            // other fields set. For example, 0x01050003 masks to 0x01050000, which is below
            // 0x02000000.
            if(l != aExpectedPackLength || (s.Version & 0xFFFF0000) < 0x02000000)
            {
                s.Valid = false;
                return s;
            }

            s.Valid = true;

            //Import data
            byte i = aData[3];
            // In status packets byte 3 carries the job code rather than a packet index; any value
            // above 3 throws instead of returning a state.
            switch(i)
            {
                case 0:
                    s.Job = DevJobs.jobIdle;
                    break;

                case 1:
                    s.Job = DevJobs.jobMoving;
                    break;

                case 2:
                    s.Job = DevJobs.jobEStop;
                    break;

                case 3:
                    s.Job = DevJobs.jobPaused;
                    break;

                default:
                    throw new EParser("Unknown device job");
            }

            s.AxisState = new AxisStates[AXES_CNT];
            // Axis states are packed three bits per axis from the low end of the word at offset 8.
            // For example, 0x0A gives axis 0 the value 2 (homing) and, after the shift by 3, axis
            // 1 the value 1 (jogging).
            uint ax = Convertor.ToUInt32(aData, 8);

            for(int ai = 0; ai<AXES_CNT; ai++)
            {
                uint axs = ax & 7;
                switch(axs)
                {
                    case 0:
                        s.AxisState[ai] = AxisStates.axisIdle;
                        break;
                        
                    case 1:
                        s.AxisState[ai] = AxisStates.axisJogging;
                        break;
                        
                    case 2:
                        s.AxisState[ai] = AxisStates.axisHomeing;
                        break;
                        
                    case 3:
                        s.AxisState[ai] = AxisStates.axisProbing;
                        break;
                    
                    // Codes 4-7 map to axisUnknown instead of throwing, unlike the job byte above.
                    default:
                        s.AxisState[ai] = AxisStates.axisUnknown;
                        break;
                }
                ax >>= 3;
            }

            s.LastValidPacket = aData[2];

            // Byte 4 is a bit field: the low six bits are the active-axis mask and bit 7 flags an
            // error.
            uint aac = aData[4];
            s.AxesActive = (aac & 0x3F);
            s.eFound = (aac & 0x80)!=0;

            // The error number and code in bytes 5 and 6 are read only when the flag is set;
            // otherwise eNumber and eCode keep their DevState defaults.
            if(s.eFound)
            {
                s.eNumber = aData[5];
                s.eCode = (Errors)aData[6];
            }

            s.Referenced = aData[7];

            s.Position = new Int32[AXES_CNT];
            // Positions sit at offsets 12, 16, ... 32, so (ai + 3) * 4 puts axis 0 at byte 12 and
            // axis 5 at bytes 32-35; the uint is cast back to Int32 to keep negative positions.
            for(int ai = 0; ai<s.Position.Length; ai++)
                s.Position[ai] = (Int32)Convertor.ToUInt32(aData, (ai+3)*4);

            s.TrajIndex = Convertor.ToUInt32(aData, 36);
            s.TrajCount = Convertor.ToUInt32(aData, 40);
            s.DevTime = Convertor.ToUInt32(aData, 44);

            // The status fields continue back to back: trajectory index 36, count 40, device time
            // 44, version 48, the three port words 52-63, THC words 64-75, and the CRC in 76-77,
            // which ends at STAT_LENGTH.
            s.Inputs = new uint[PORT_CNT];
            s.Inputs[0] = Convertor.ToUInt32(aData, 52);
            s.Inputs[1] = Convertor.ToUInt32(aData, 56);
            s.Inputs[2] = Convertor.ToUInt32(aData, 60);

            s.Outputs = new uint[PORT_CNT];
            // Outputs take the same three words that were read into Inputs.
            s.Outputs[0] = s.Inputs[0];
            s.Outputs[1] = s.Inputs[1];
            s.Outputs[2] = s.Inputs[2];

            s.THCCorrection = (Int32)Convertor.ToUInt32(aData, 64);

            uint thc = Convertor.ToUInt32(aData, 68);
            s.THCVoltage = THCData.ConvertInternalToDouble(thc);
            // A raw voltage word of 0xFFFFFFFF marks the THC as offline; the same word is still
            // passed to the voltage conversion.
            s.THCOnline = (thc != 0xFFFFFFFF);
            s.THCRawData = Convertor.ToUInt16(aData, 72);
            s.THCFlags = Convertor.ToUInt16(aData, 74);

            // These DevState fields have no place in this layout, so they are given fixed values.
            s.ADCVal = -1;
            s.MPGPos = 0;
            s.MPGVel = 0;

            return s;
        }


        /// <summary>
        /// The only payload is the CRC, so an empty packet is 6 bytes and already carries a CRC
        /// before SetIndex.
        /// </summary>
        public byte[] CreateEmpty(Commands aCmd)
        {
            //Create packet data
            return AddCRC(CreateHeader(EMPTY_LENGTH, aCmd));
        }


        public byte[] CreateOutputs(UInt32[] Outs, byte PWM, int aSpinVel)
        {
            // Payload layout is port words at 4, 8 and 12, spindle velocity at 16-19 and PWM at
            // 20, leaving 21-22 for the CRC. Missing ports stay zero, and entries past the third
            // are ignored.
            byte[] res = CreateHeader(SET_OUT_LENGTH, Commands.cmdSetOutputs);
            Convertor.UInt32ToArray(0, res, 4);
            Convertor.UInt32ToArray(0, res, 8);
            Convertor.UInt32ToArray(0, res, 12);

            if(Outs.Length > 0) Convertor.UInt32ToArray(Outs[0], res, 4);
            if(Outs.Length > 1) Convertor.UInt32ToArray(Outs[1], res, 8);
            if(Outs.Length > 2) Convertor.UInt32ToArray(Outs[2], res, 12);
            res[20] = PWM;

            // A negative spindle velocity keeps its two's-complement bits through the uint cast,
            // so -1 goes out as 0xFFFFFFFF.
            Convertor.UInt32ToArray((uint)aSpinVel, res, 16);

            return res;
        }

        public byte[] CreateJog(uint AxisNum, int FreqHZ)
        {
            byte[] res = CreateHeader(JOG_LENGTH, Commands.cmdJog);
            // Layout is frequency at 4-7 and axis number at byte 8; only the low byte of AxisNum
            // is kept.
            Convertor.UInt32ToArray((uint)FreqHZ, res, 4);
            res[8] = (byte)AxisNum;
            return res;
        }


        public byte[] CreateHome(uint AxisNum, int FreqHZ, int aRefPos)
        {
            // Layout is frequency at 4, reference position at 8 and axis byte at 12, 15 bytes with
            // the CRC.
            byte[] res = CreateHeader(HOME_LENGTH, Commands.cmdHome);
            Convertor.UInt32ToArray((uint)FreqHZ, res, 4);
            Convertor.UInt32ToArray((uint)aRefPos, res, 8);
            res[12] = (byte)AxisNum;
            return res;
        }


        public byte[] CreateProbe(uint AxisNum, int FreqHZ, int[] Distances, uint[] Accelerations)
        {
            byte[] res = CreateHeader(PROBE_LENGTH, Commands.cmdProbe);

            Convertor.UInt32ToArray((uint)FreqHZ, res, 4);

            // Distances fill bytes 8..31 and accelerations bytes 32..55, with zeros for axes past
            // each array's end. A null array throws inside the try, the exception is discarded,
            // and the slots not yet written stay zero.
            try
            {
                for(int i=0; i < AXES_CNT; i++)
                {
                    if(i < Distances.Length)
                        Convertor.UInt32ToArray((uint)Distances[i], res, i*4 + 8);
                    else
                        Convertor.UInt32ToArray(0, res, i*4 + 8);

                    if(i < Accelerations.Length)
                        Convertor.UInt32ToArray(Accelerations[i], res, i*4 + 32);
                    else
                        Convertor.UInt32ToArray(0, res, i*4 + 32);
                }
            }
            catch{}

            // The axis byte is written after the try, so it is set even when filling the arrays
            // threw.
            res[56] = (byte)AxisNum;

            return res;
        }


        public byte[] CreateStop(uint AxisMask)
        {
            byte[] res = CreateHeader(STOP_LENGTH, Commands.cmdStopMoving);
            // Only the low byte of the mask is sent, which covers bits 0-7.
            res[4] = (byte)AxisMask;
            return res;
        }


        public byte[] CreateReset(uint DiscrUS, uint[] Accelerations, uint[] Velocities, uint[] DefPortOutputs, uint MaxCorrAccel, uint SpindleAccel)
        {
            byte[] res = CreateHeader(RESET_LENGTH, Commands.cmdReset);

            // The running offset k walks the payload: DiscrUS at 4, accelerations 8..31,
            // velocities 32..55, port defaults 56..67, spindle acceleration 68..71 and the
            // correction byte at 72. A null array throws, the rest of the try is skipped, and
            // later fields stay zero.
            try
            {
                Convertor.UInt32ToArray(DiscrUS, res, 4);

                //Acceleration array
                int k = 8;
                for(int i=0; i<AXES_CNT; i++)
                {
                    if(i < Accelerations.Length)
                        Convertor.UInt32ToArray(Accelerations[i], res, k);
                    else
                        Convertor.UInt32ToArray(0, res, k);

                    k += 4;
                }

                //Velocity array
                for(int i=0; i<AXES_CNT; i++)
                {
                    if(i < Velocities.Length)
                        Convertor.UInt32ToArray(Velocities[i], res, k);
                    else
                        Convertor.UInt32ToArray(0, res, k);

                    k += 4;
                }

                //Out port state array
                for(int i=0; i<PORT_CNT; i++)
                {
                    if(i < DefPortOutputs.Length)
                        Convertor.UInt32ToArray(DefPortOutputs[i], res, k);
                    else
                        Convertor.UInt32ToArray(0, res, k);

                    k += 4;
                }

                Convertor.UInt32ToArray(SpindleAccel, res, k);
                k += 4;

                // Only the low byte of MaxCorrAccel fits, so 300 would be sent as 44.
                res[k] = (byte)MaxCorrAccel;
            }
            catch{}

            // The CRC is added even when the try block stopped early.
            return AddCRC(res);
        }


        public byte[] CreateCoords(int[] Positions)
        {
            byte[] res = CreateHeader(COORD_LENGTH, Commands.cmdCoords);

            // Copies at most six positions; with fewer, the remaining axes stay zero from the
            // array allocation.
            int lim = (AXES_CNT <= Positions.Length) ? AXES_CNT : Positions.Length;

            for(int i=0; i<lim; i++)
            {
                Convertor.UInt32ToArray((uint)Positions[i], res, i*4 + 4);
            }

            return res;
        }


        public byte[] CreateSoftLimCfg(uint AxisNum, int Low, int High)
        {
            byte[] res = CreateHeader(SOFTLIMCFG_LENGTH, Commands.cmdSoftLimCfg);
            // Layout is low limit at 4, high limit at 8 and axis byte at 12.
            Convertor.UInt32ToArray((uint)Low, res, 4);
            Convertor.UInt32ToArray((uint)High, res, 8);
            res[12] = (byte)AxisNum;
            return res;
        }


        public byte[] CreateSoftLimCtl(bool Enabled)
        {
            byte[] res = CreateHeader(SOFTLIMCTL_LENGTH, Commands.cmdSoftLimCtl);
            res[4] = (byte)(Enabled ? 1 : 0);
            return res;
        }



        public byte[] CreatePinConfig(Hashtable InputMap, Hashtable OutputMap)
        {
            byte[] res = CreateHeader(CONF_PINS_LENGTH, Commands.cmdPinconfig);

            int idx = 4;
            // Byte 4 is a '/' marker and the function slots start right after it at byte 5.
            res[idx++] = (byte)'/';

            // Every slot from byte 5 to the end, CRC tail included, starts as 0xFF; a function
            // that is absent from the maps keeps 0xFF, the same value Pin2Index gives for an
            // unknown port. The tail is overwritten once a CRC is added.
            for(int i = idx; i<res.Length; i++)
                res[i] = 0xFF;

            if(InputMap != null)
            {
                // Input slots: 0 emergency, 1..12 low/high limit pairs for X, Y, Z, A, B and C,
                // 13..18 home switches, 19 probe and 20..22 torch height inputs. The byte cast
                // keeps Pin2Index's inversion bit, and keys not listed leave the packet unchanged.
                foreach(System.Collections.DictionaryEntry en in InputMap)
                {
                    InputFuncs fun = (InputFuncs)en.Key;
                    switch(fun)
                    {
                        case InputFuncs.inpEmergency:
                            res[idx +0] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpXHiLim:
                            res[idx +2] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpXLoLim:
                            res[idx +1] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpXHome:
                            res[idx +13] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpYHiLim:
                            res[idx +4] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpYLoLim:
                            res[idx +3] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpYHome:
                            res[idx +14] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpZHiLim:
                            res[idx +6] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpZLoLim:
                            res[idx +5] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpZHome:
                            res[idx +15] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpAHiLim:
                            res[idx +8] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpALoLim:
                            res[idx +7] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpAHome:
                            res[idx +16] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpBHiLim:
                            res[idx +10] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpBLoLim:
                            res[idx +9] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpBHome:
                            res[idx +17] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpCHiLim:
                            res[idx +12] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpCLoLim:
                            res[idx +11] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpCHome:
                            res[idx +18] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpProbe:
                            res[idx +19] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpTHOn:
                            res[idx +20] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpTHUp:
                            res[idx +21] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case InputFuncs.inpTHDown:
                            res[idx +22] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;
                    }
                }
            }
            if(OutputMap != null)
            {
                // Output slots: 23..28 enables, 29..30 charge pumps, 31 current, 32 PWM, 33..38
                // steps, 39..44 directions, and 45..46 spindle step and direction. The last slot
                // is byte 51, just before the CRC at 52-53.
                foreach(System.Collections.DictionaryEntry en in OutputMap)
                {
                    OutputFuncs fun = (OutputFuncs)en.Key;
                    switch(fun)
                    {
                        case OutputFuncs.outEn1:
                            res[idx +23] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outEn2:
                            res[idx +24] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outEn3:
                            res[idx +25] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outEn4:
                            res[idx +26] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outEn5:
                            res[idx +27] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outEn6:
                            res[idx +28] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir1:
                            res[idx +39] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir2:
                            res[idx +40] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir3:
                            res[idx +41] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir4:
                            res[idx +42] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir5:
                            res[idx +43] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outDir6:
                            res[idx +44] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep1:
                            res[idx +33] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep2:
                            res[idx +34] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep3:
                            res[idx +35] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep4:
                            res[idx +36] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep5:
                            res[idx +37] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outStep6:
                            res[idx +38] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outSpinStep:
                            res[idx +45] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outSpinDir:
                            res[idx +46] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outChgPump1:
                            res[idx +29] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outChgPump2:
                            res[idx +30] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outCurrent:
                            res[idx +31] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;

                        case OutputFuncs.outPWM:
                            res[idx +32] = (byte)Pin2Index((PinDescriptor)en.Value);
                            break;
                    }
                }
            }

            return res;
        }


        public byte[] CreateHLEnable()
        {
            // Header only: 6 bytes with the command code and the CRC tail still zero.
            return CreateHeader(HLE_LENGTH, Commands.cmdHLEnable);
        }


        public byte[] CreateEthParams(uint IPAddr, uint IPMask, uint IPGate)
        {
            byte[] res = CreateHeader(CONF_ETH_LENGTH, Commands.cmdEthParm);

            // Address, mask and gateway are each written as one 32-bit word in that order.
            Convertor.UInt32ToArray(IPAddr, res, 4);
            Convertor.UInt32ToArray(IPMask, res, 8);
            Convertor.UInt32ToArray(IPGate, res, 12);

            return res;
        }


        public byte[] CreateEthParamsBCast(uint Serial, uint IPAddr, uint IPMask, uint IPGate)
        {
            byte[] res = CreateHeader(CONF_ETH_BCAST_LENGTH, Commands.cmdEthParmBCast);

            // The broadcast form puts the fixed signature at byte 4 and the serial at byte 8,
            // which moves the address fields to 12, 16 and 20 compared with CreateEthParams.
            Convertor.UInt32ToArray(cUDPBCastSignature, res, 4);

            Convertor.UInt32ToArray(Serial, res, 8);

            Convertor.UInt32ToArray(IPAddr, res, 12);
            Convertor.UInt32ToArray(IPMask, res, 16);
            Convertor.UInt32ToArray(IPGate, res, 20);

            // The broadcast builders add their CRC here instead of relying on SetIndex.
            return AddCRC(res);
        }


        public byte[] CreateBootloaderBCast(uint Serial)
        {
            byte[] res = CreateHeader(CONF_BOOTLOADER_BCAST_LENGTH, Commands.cmdBootloader);
            // The payload is just the 32-bit serial; the packet is 10 bytes including the CRC.
            Convertor.UInt32ToArray(Serial, res, 4);
            return AddCRC(res);
        }


        public byte[] CreateDevLockBCast(uint Serial)
        {
            byte[] res = CreateHeader(CONF_DEVLOCK_BCAST_LENGTH, Commands.cmdLockDeviceBCast);
            Convertor.UInt32ToArray(Serial, res, 4);
            return AddCRC(res);
        }


        public byte[] CreateTHC(int Delta, int Max, int Min)
        {
            byte[] res = CreateHeader(CONF_THC_LENGTH, Commands.cmdTHC);

            // Signed values are sent as their two's-complement words: delta at 4, maximum at 8 and
            // minimum at 12.
            Convertor.UInt32ToArray((uint)Delta, res, 4);
            Convertor.UInt32ToArray((uint)Max, res, 8);
            Convertor.UInt32ToArray((uint)Min, res, 12);

            return res;
        }


        public byte[] CreateTHCVoltage(
                                    double aRegCoeff,
                                    uint DesiredVoltage,
                                    uint SafetyDiff,
                                    uint MinDistPerSlice,
                                    uint SxSy,
                                    uint Kd,
                                    uint Ki)
        {
            byte[] res = CreateHeader(CONF_THC_VOLTAGE_LENGTH, Commands.cmdTHCVoltage);

            // The coefficient is sent as 16.16 fixed point, so 1.5 becomes 98304. The int cast
            // truncates toward zero, so values below 1/65536 become 0.
            int c = (int)(aRegCoeff * 65536);
            Convertor.Int32ToArray(c, res, 4);

            // The remaining six settings fill bytes 8..31 one word each, with the CRC at 32-33.
            Convertor.UInt32ToArray(DesiredVoltage, res, 8);
            Convertor.UInt32ToArray(SafetyDiff, res, 12);
            Convertor.UInt32ToArray(MinDistPerSlice, res, 16);
            Convertor.UInt32ToArray(SxSy, res, 20);
            Convertor.UInt32ToArray(Kd, res, 24);
            Convertor.UInt32ToArray(Ki, res, 28);

            return res;
        }


        public byte[] CreateFRO(uint aFRO)
        {
            byte[] res = CreateHeader(CONF_FRO_LENGTH, Commands.cmdFRO);
            // Only the low byte of aFRO is sent, so 256 would go out as 0.
            res[4] = (byte)aFRO;
            return res;
        }


        public byte[] CreateBacklash(uint[] Values)
        {
            byte[] res = CreateHeader(CONF_BACKLASH_LENGTH, Commands.cmdBacklash);

            // Backlash values fill bytes 4..27 for six axes, with zeros for axes past the array
            // end; a null array leaves all of them zero.
            try
            {
                for(int i=0; i < AXES_CNT; i++)
                {
                    if(i < Values.Length)
                    {
                        Convertor.UInt32ToArray(Values[i], res, i*4 + 4);
                    }
                    else
                    {
                        Convertor.UInt32ToArray(0, res, i*4 + 4);
                    }
                }
            }
            catch{}

            return res;
        }


        /// <summary>
        /// The base ignores every argument and returns an empty cmdDrvPWMs packet that already has
        /// a CRC; subclasses can override it to send real settings.
        /// </summary>
        public virtual byte[] CreatePLC230Ctl(uint[] VREF, uint[] VPFD, uint[] dividers, uint half_curr_mask)
        {
            return CreateEmpty(Commands.cmdDrvPWMs);
        }


        /// <summary>
        /// Turns a hex string into the payload bytes, two characters per byte, so "0A1F" becomes
        /// 0x0A, 0x1F in an 8-byte packet. A null string, an odd length or a pair that fails to
        /// parse returns null instead of a packet.
        /// </summary>
        public byte[] CreateFeature(string a_data)
        {
            if(a_data == null)
                return null;

            int cc = a_data.Length/2;
            byte[] dat = new byte[cc];

            if(cc*2 != a_data.Length)
                return null;

            try
            {
                for(int i = 0; i < cc; i++)
                {
                    byte b;
                    // HexNumber also accepts surrounding white space, so a pair such as " A"
                    // parses as 0x0A.
                    if(!byte.TryParse(a_data.Substring(i*2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                        return null;
                    dat[i] = b;
                }
            }
            catch{return null;}

            // The packet length grows with the payload: EMPTY_LENGTH plus one byte per hex pair,
            // with the bytes copied in from offset 4.
            byte[] res = CreateHeader((ushort)(EMPTY_LENGTH + cc), Commands.cmdFeatures);
            Array.Copy(dat, 0, res, 4, cc);
            return res;
        }


        public byte[] CreateJumpOnPierce(uint a_jump_steps, int a_jump_vel_steps_slice)
        {
            byte[] res = CreateHeader(JUMP_PIERCE_LENGTH, Commands.cmdJumpOnPierce);
            // Step count at 4 and the velocity word at 8; a negative velocity keeps its
            // two's-complement bits.
            Convertor.UInt32ToArray(a_jump_steps, res, 4);
            Convertor.UInt32ToArray((uint)a_jump_vel_steps_slice, res, 8);
            return res;
        }

        public byte[] CreateTrajectory(int aCount, uint aIndex)
        {
            // Sized for aCount items plus the 10-byte base. Three items give 10 + 72 = 82 bytes.
            int size = TRAJ_BASE_LENGTH + TRAJ_ITEM_LENGTH * aCount;
            byte[] res = new byte[size];
            // The header is built by hand rather than with CreateHeader because the length is only
            // known at run time.
            SetCommand(res, Commands.cmdTrajectory);
            SetLength(res, (ushort)size);
            // The count is stored in one byte, so only the low eight bits of aCount are sent.
            res[4] = (byte)aCount;
            Convertor.UInt32ToArray(aIndex, res, 5);
            return res;
        }


        /// <summary>
        /// Item aNumber begins at byte 8 + 24 * aNumber. With three items in an 82-byte packet,
        /// item 2 spans 56..79 and leaves 80-81 for the CRC. aNumber must be below the count given
        /// to CreateTrajectory, or the writes run past the array.
        /// </summary>
        public byte[] AddTrajectory(byte[] aPacket, int aNumber, int dx, int dy, int dz, int da, int db, int dc)
        {
            //Buildup
            Convertor.UInt32ToArray((uint)dx, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE);
            Convertor.UInt32ToArray((uint)dy, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE + 4);
            Convertor.UInt32ToArray((uint)dz, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE + 8);
            Convertor.UInt32ToArray((uint)da, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE + 12);
            Convertor.UInt32ToArray((uint)db, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE + 16);
            Convertor.UInt32ToArray((uint)dc, aPacket, aNumber*TRAJ_ITEM_LENGTH + TRAJ_BASE_LENGTH - CRC_TAIL_SIZE + 20);
            // The same array is returned after it is filled in place, so calls can be chained and
            // SetIndex can add the CRC last.
            return aPacket;
        }

        //------------------------------------------------------
        // Protected implementation
        //------------------------------------------------------

        //Add checksum - base for all data packets (huh, except responses, but they are validated in another place)
        protected byte[] AddCRC(byte[] bytes)
        {
            // The length field counts the CRC, so the checksum covers every byte except the last
            // two.
            int size = bytes.Length-CRC_TAIL_SIZE; //Length in packet includes size of crc field
            ushort crc = (ushort)mCRCTool.crctablefast(bytes, size); //CRC is calculated over whole packet except 2 last bytes (CRC16 itself)
            // The CRC is stored low byte first in the tail; any byte changed after this needs
            // another AddCRC, which SetIndex does.
            bytes[size  ] = (byte)(crc & 0xFF);
            bytes[size+1] = (byte)(crc >> 8);
            return bytes;
        }
    }

}
