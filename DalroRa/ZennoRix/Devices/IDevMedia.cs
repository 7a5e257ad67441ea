/*
 * Byte transport to a device: connect by descriptor, send packets, read sized data, flush,
 * disconnect.
 */
using System;

namespace ZennoRix.Devices
{
    public interface IDevMedia : IDisposable
    {
        DevDescr Connected { get; }

        DevDescr Connect(DevDescr aDevice);
        void Disconnect();
        byte[] ReadData(uint aSize);
        void SendPacket(byte[] aBytes);
        void Flush();
    }
}
