/*
 * Adapts a CommUDP link to the flashers' CommChannel: Open connects to the device address on UDP
 * port 5002, Write sends frames unchanged, and Read turns a null read or a timeout into
 * ChannelException and any other link error into FlasherException.
 */
using System;
using System.Net;

using ZennoRix.Communication;
using ZennoRix.Flashers;

namespace UdpTransport
{
    class UdpChannel : CommChannel
    {
        private CommUDP m_UDP;
        private IPAddress m_IPAddress;

        public UdpChannel(IPAddress addr)
        {
            m_UDP = new CommUDP();
            m_IPAddress = addr;
        }
        public bool Open()
        {
            return m_UDP.open(m_IPAddress.ToString(), 5002);
        }
        public void Close()
        {
            m_UDP.close();
        }

        public void Write(Byte[] request)
        {
            m_UDP.send(request);
        }

        public Byte[] Read(Int32 timeout)
        {
            m_UDP.set_read_timeout(timeout);
            try
            {
                Byte[] result = m_UDP.read();
                if (result == null)
                    throw new ChannelException();
                return result;
            }
            catch (CommTimeoutException)
            {
                throw new ChannelException();
            }
            catch (CommException ex)
            {
                throw new FlasherException(ex.ToString());
            }
        }

    }
}
