/*
 * Sends requests as UDP broadcasts to port 5002 from a socket bound to the descriptor's interface
 * address, then waits for a reply that the packet checker accepts. Read repeats short receives
 * until its overall timeout passes. Socket errors and rejected packets become
 * CommTimeoutException, so Read tries again; any other CommException becomes a FlasherException,
 * and running out of time throws ChannelException.
 */
using System;
using System.Net;
using System.Net.Sockets;

using ZennoRix.Devices;
using ZennoRix.Communication;
using ZennoRix.Tools;
using ZennoRix.Flashers;

using Devices.Packets;

namespace UdpBroadcast
{
    class UdpBroadcastChannel : CommChannel
    {
        private UdpClient m_UDP;
        private IPEndPoint m_Local;
        private IPacketChecker m_Checker;

        public UdpBroadcastChannel(DevDescr dd)
        {
            // Port 0 lets the OS pick a free local port; dd must be an IPDevDescr or the cast
            // throws InvalidCastException.
            m_Local = new IPEndPoint(((IPDevDescr)dd).Interface, 0);
            m_UDP = new UdpClient(m_Local);
            m_Checker = new DevicePacketChecker(dd);
        }
        /// <summary>Binds again after a Close, which releases the socket.</summary>
        public bool Open()
        {
            if (m_UDP.Client == null)
                m_UDP = new UdpClient(m_Local);
            return true;
        }
        public void Close()
        {
            m_UDP.Close();
        }

        public void Write(Byte[] request)
        {
            m_UDP.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, 5002));
        }

        public Byte[] Read(Int32 timeOut)
        {
            DateTime t, end;
            int readTimeOut = timeOut;
            // Each wait is capped at 150 ms, so a timeOut of 1000 allows several short receives
            // before giving up.
            if (readTimeOut > 150)
                readTimeOut = 150;
            t = DateTime.Now;
            end = t.AddMilliseconds(timeOut);
            t = DateTime.Now;
            // With a timeOut of zero or less the loop never runs and ChannelException is thrown at
            // once.
            while (t.Ticks < end.Ticks)
            {
                Byte[] res = null;
                try
                {
                    res = receive(readTimeOut);
                    if (res != null)
                        return res;
                }
                catch (CommTimeoutException)
                {
                }
                catch (CommException ex)
                {
                    throw new FlasherException(ex.ToString());
                }
                t = DateTime.Now;
            }
            throw new ChannelException();
        }

        private byte[] receive(int timeOut)
        {
            try
            {
                m_UDP.Client.ReceiveTimeout = timeOut;
                // Receive overwrites ep with the sender's address, so datagrams from any source
                // are taken.
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 5002);

                Byte[] res = m_Checker.parse(m_UDP.Receive(ref ep));
                // A packet the checker rejects counts as a timeout, so Read keeps waiting for a
                // valid one.
                if (res == null)
                    throw new CommTimeoutException();

                return res;
            }
            catch (SocketException)
            {
                throw new CommTimeoutException();
            }
        }

    }
}
