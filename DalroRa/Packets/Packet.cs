using System;
using System.Runtime.CompilerServices;

namespace DalroRa.Packets
{
    public class Packet
    {
        /// <summary>
        /// The array is stored as passed, so later changes by the caller show through Data().
        /// </summary>
        private byte[] mData;
        private byte mIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Packet(byte[] aData, byte aIndex)
        {
            mData = aData;
            mIndex = aIndex;
        }
    
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] Data() { return mData; }
        /// <summary>
        /// Unlike the data, the index can be reassigned after construction.
        /// </summary>
        public byte Index 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return mIndex; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { mIndex = value; }
        }
    }
}
