/*
 * Pairs a raw byte buffer with a one-byte index that can change after construction.
 */
using System;

namespace DalroRa.Packets
{
    public class Packet
    {
        private byte[] mData;
        private byte mIndex;

        public Packet(byte[] aData, byte aIndex)
        {
            mData = aData;
            mIndex = aIndex;
        }
    
        /// <summary>
        /// Returns the stored array itself.
        /// </summary>
        public byte[] Data() { return mData; }
        public byte Index 
        {
            get { return mIndex; }
            set { mIndex = value; }
        }
    }
}
