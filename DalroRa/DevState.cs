using System;
using ZennoRix.Devices;


namespace DalroRa
{
    /// <summary>
    /// Snapshot of the controller state, copied so that readers can hold it while a newer one is
    /// received.
    /// </summary>
    public class DevState : ICloneable
    {
        //
        // variables
        //

        // common state
        public DevJobs Job;                         // СУ. 0x21
        public AxisStates[] AxisState;              // Флаги осей. 0x23 - 24
        /// <summary>
        /// Fixed point with 9 fractional bits: a raw 1024 means 2.0.
        /// </summary>
        public int[] Position;                      // Формат дробный [23.9]          #begin varChange#
        public int THCCorrection;                   // Формат дробный [23.9], УЗВ     #begin varChange#
        /// <summary>
        /// Held as double although the device format is fixed point with 6 fractional bits.
        /// </summary>
        public double THCVoltage;                   // Формат дробный [10.6], УЗВ     #begin varChange#
        public int THCRawData;                      // Бинарный код. Код АЦП УЗВ      #begin varChange#
        public bool THCOnline;                      // Признак, что инструмент включен
        public ushort THCFlags;                     // Биты: 0:Эталон, 1:Дежурный, 2:В контакте
        public uint AxesActive;                     // #end varChange#
        public uint Referenced;                     // #end varChange#



        public bool eFound;
        public byte eNumber;
        public Packets.Errors eCode;

        public uint[] Inputs;                       // IO
        public uint[] Outputs;
        public uint TrajIndex;                      // Индекс в командный буфер, по которому контроллер выполняет команды

        public ushort LastValidPacket;
        public uint TrajCount;
        public uint DevTime;                        // только для Trace. Время в микросекундах с момента Reset'а m_pack.mrTicksCounter
        public uint Version;
        public int ADCVal;
        public uint MPGPos;
        public uint MPGVel;
        public bool Valid;                          // return state
        public DateTime RecvTime;                   // #begin varChange# local time added, when the device state is received


        public object Clone()
        {
            // Version, receive time and validity are always copied; the rest only for a valid
            // state.
            DevState newState = new DevState();

            newState.Version = Version;
            newState.RecvTime = RecvTime;
            newState.Valid = Valid;

            // An invalid snapshot leaves every other field at its default, with arrays null.
            if (!newState.Valid)
                return newState;

            newState.Job = Job;

            newState.AxesActive = AxesActive;
            newState.Referenced = Referenced;

            newState.eCode = eCode;
            newState.eNumber = eNumber;

            // Reference copy: the clone shares this array with the source, unlike Position, Inputs
            // and Outputs.
            newState.AxisState = AxisState;

            // Throws if Position, Inputs or Outputs is null on a state marked valid.
            newState.Position = (int[])Position.Clone();
            newState.THCVoltage = THCVoltage;
            newState.THCCorrection = THCCorrection;
            newState.THCRawData = THCRawData;
            newState.THCOnline = THCOnline;
            newState.THCFlags = THCFlags;

            newState.eFound = eFound;
            newState.Inputs = (uint[])Inputs.Clone ();
            newState.Outputs = (uint[])Outputs.Clone ();

            newState.TrajIndex = TrajIndex;
            newState.LastValidPacket = LastValidPacket;
            newState.TrajCount = TrajCount;
            newState.DevTime = DevTime;

            newState.ADCVal = ADCVal;
            newState.MPGPos = MPGPos;
            newState.MPGVel = MPGVel;

            return newState;
        }
    }
}
