/*
 * Declares how raw controller packets are read and how command packets are built as byte arrays.
 * The reading methods take a received packet and extract its command, length, device state or
 * index, while SetIndex returns a packet carrying a given index. Pin2Index and Index2Pin map
 * between pin descriptors and integer indices, and the reverse mapping also takes a direction.
 * Each Create method returns the bytes for one command, and trajectory packets are started by
 * CreateTrajectory and extended by AddTrajectory.
 */
using System;
using System.Collections;
using DalroRa.Packets;

namespace DalroRa.Parsers
{
    public interface IParser
    {
        //Empty and Responses - by Packets
        Commands GetCommand(byte[] aData);
        int GetLength(byte[] aData);
        DevState ParseState(byte[] aData);
        byte GetIndex(byte[] aData);
        byte[] SetIndex(byte[] aData, byte aIndex);

        //Format translation - by Parser
        int Pin2Index(PinDescriptor Pin);
        PinDescriptor Index2Pin(int Index, PinDescriptor.Direction dir);


        // Команды в хост
        byte[] CreateEmpty(Commands aCmd);

        // Команды из хоста в контроллер
        byte[] CreateOutputs(uint[] Outs, byte PWM, int aSpinVel);
        byte[] CreateJog(uint AxisNum, int FreqHZ);
        byte[] CreateHome(uint AxisNum, int FreqHZ, int aRefPos);
        byte[] CreateProbe(uint AxisNum, int FreqHZ, int[] Distances, uint[] Accelerations);
        byte[] CreateStop(uint AxisMask);
        byte[] CreateReset(uint DiscrUS, uint[] Accelerations, uint[] Velocities, uint[] DefPortOutputs, uint MaxCorrAccel, uint SpindleAccel);
        byte[] CreateCoords(int[] Positions);
        byte[] CreateSoftLimCfg(uint AxisNum, int Low, int High);
        byte[] CreateSoftLimCtl(bool Enabled);
        /// <summary>
        /// Both maps are untyped Hashtables, so their key and value types are set only by the
        /// implementation.
        /// </summary>
        byte[] CreatePinConfig(Hashtable InputMap, Hashtable OutputMap);
        byte[] CreateHLEnable();
        byte[] CreateEthParams(uint IPAddr, uint IPMask, uint IPGate);
        byte[] CreateEthParamsBCast(uint Serial, uint IPAddr, uint IPMask, uint IPGate);
        byte[] CreateBootloaderBCast(uint Serial);
        byte[] CreateDevLockBCast(uint Serial); //broadcast command to force UDP broadcast response
        byte[] CreateTHC(int Delta, int Max, int Min);
        /// <summary>
        /// The regulation coefficient is a double while the other settings are unsigned integers,
        /// so its encoding into bytes is left to the implementation.
        /// </summary>
        byte[] CreateTHCVoltage(double aRegCoeff, uint DesiredVoltage, uint SafetyDiff, uint MinDistPerSlice, uint SxSy, uint Kd, uint Ki);
        byte[] CreateBacklash(uint[] Values);
        byte[] CreateFRO(uint aFRO);
        byte[] CreatePLC230Ctl(uint[] VREF, uint[] VPFD, uint[] dividers, uint half_curr_mask);
        byte[] CreateFeature(string a_data);
        byte[] CreateJumpOnPierce(uint a_jump_steps, int a_jump_vel_steps_slice);

        // Trajecory commands
        byte[] CreateTrajectory(int aCount, uint aIndex);
        /// <summary>
        /// Takes an existing packet, an entry number and six signed deltas, and returns the
        /// resulting byte array.
        /// </summary>
        byte[] AddTrajectory(byte[] aPacket, int aNumber, int dx,int dy,int dz,int da, int db, int dc);
    }
}
