using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ZennoRix.Communication
{
    /// <summary>
    /// UDP communication class.
    /// </summary>
    public class CommUDP : ICommunicator
    {
        private UdpClient udp_comm = null;
        private IPacketChecker checker = null;
        private bool conn = false;

        /// <summary>
        /// Connection open.
        /// </summary>
        public bool connected
        {
            get
            {
                return conn;
            }
        }

        /// <summary>
        /// Local endpoint of the connection.
        /// </summary>
        public IPEndPoint local_ep
        {
            get
            {
                if (udp_comm == null) return null;
                try
                {
                    // Reading LocalEndPoint on a closed socket throws, so any failure reports no
                    // endpoint rather than an exception.
                    return udp_comm.Client.LocalEndPoint as IPEndPoint;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Open UDP communication.
        /// </summary>
        /// <param name="a_address">Target address to set for the communication port.</param>
        /// <param name="a_port">Target port to set for the communication port.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool open(string a_address, ushort a_port)
        {
            // Any earlier client is closed first, so calling open twice never leaves a second
            // socket behind.
            close();
            try
            {
                // This constructor connects the socket to the target, which fixes the default
                // destination for send and filters what read receives.
                udp_comm = new UdpClient(a_address, a_port);
                conn = true;
            }
            catch (Exception)
            {
                // On failure conn stays false because close already cleared it.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Close communication port.
        /// </summary>
        public void close()
        {
            if (udp_comm != null)
            {
                try
                {
                    udp_comm.Close();
                }
                catch (Exception)
                {
                    /* ignore */
                }
            }
            // The closed client is dropped, so later calls raise CommClosedException.
            udp_comm = null;
            conn = false;
        }

        /// <summary>
        /// Set read operation timeout.
        /// </summary>
        /// <param name="a_to_ms">Timeout in ms.</param>
        public void set_read_timeout(int a_to_ms)
        {
            if (udp_comm != null)
            {
                udp_comm.Client.ReceiveTimeout = a_to_ms;
            }
            else
            {
                throw new CommClosedException();
            }
        }

        /// <summary>
        /// Set write operation timeout.
        /// </summary>
        /// <param name="a_to_ms">Timeout in ms.</param>
        /// <remarks>Not supported for UDP comports.</remarks>
        public void set_write_timeout(int a_to_ms)
        {
        }

        /// <summary>
        /// Set packet checker.
        /// </summary>
        /// <param name="a_checker">Packet checker.</param>
        public void set_pack_checker(IPacketChecker a_checker)
        {
            checker = a_checker;
        }

        /// <summary>
        /// Send as packet.
        /// </summary>
        /// <param name="a_packet">Packet to send.</param>
        public void send(byte[] a_packet)
        {
            byte[] wpa = a_packet;
            if (checker != null)
            {
                // The checker wraps the payload before sending; read applies the matching parse to
                // replies.
                wpa = checker.prepare(a_packet);
            }
            if (udp_comm != null)
            {
                try
                {
                    // Without an explicit endpoint, the datagram goes to the host and port given
                    // to open.
                    udp_comm.Send(wpa, wpa.Length);
                }
                catch (Exception e)
                {
                    throw new CommException(e.Message);
                }
            }
            else
            {
                throw new CommClosedException();
            }
        }

        /// <summary>
        /// Send a packet as broadcast via all wired and wireless IPv4 interfaces.
        /// </summary>
        /// <param name="a_packet">Packet to send.</param>
        /// <param name="a_port">Target port.</param>
        public void send_bcast(byte[] a_packet, ushort a_port)
        {
            byte[] wpa = a_packet;
            // The packet is wrapped once and the same bytes are sent on every interface.
            if (checker != null) wpa = checker.prepare(a_packet);

            // collect the IPv4 addresses of all wired and wireless interfaces
            List<IPAddress> adrs = new List<IPAddress>();
            System.Net.NetworkInformation.NetworkInterface[] allif =
                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < allif.Length; ++i)
            {
                System.Net.NetworkInformation.NetworkInterface ni = allif[i];
                // Only Ethernet and 802.11 adapters are used, which leaves out loopback, tunnel
                // and other virtual interface types.
                if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                    && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) continue;
                using (var ip_ifs = ni.GetIPProperties().UnicastAddresses.GetEnumerator())
                {
                    while (ip_ifs.MoveNext())
                    {
                        System.Net.NetworkInformation.UnicastIPAddressInformation uip = ip_ifs.Current;
                        // Only IPv4 addresses are kept, because IPv6 has no broadcast and the
                        // sockets below are InterNetwork only.
                        if (uip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        adrs.Add(uip.Address);
                    }
                }
            }

            // send the message via each collected interface address
            using (List<IPAddress>.Enumerator bi = adrs.GetEnumerator())
            {
                while (bi.MoveNext())
                {
                    using (Socket bcast_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        try
                        {
                            // Binding to each interface address with port 0 makes the broadcast
                            // leave through that interface; an address that can no longer be bound
                            // is skipped so one bad interface does not stop the rest.
                            bcast_socket.Bind(new IPEndPoint(bi.Current, 0));
                        }
                        catch
                        {
                            continue;
                        }
                        // Sending to the limited broadcast address fails unless broadcast is
                        // enabled on the socket.
                        bcast_socket.EnableBroadcast = true;
                        bcast_socket.SendTo(wpa, new IPEndPoint(IPAddress.Broadcast, a_port));
                    }
                }
            }
        }

        /// <summary>
        /// Read a packet from the communication stream.
        /// </summary>
        /// <returns>Packet was read.</returns>
        /// <exception cref="CommTimeoutException">A timeout occured.</exception>
        /// <exception cref="CommInvalidAnswerException">Invalid packet was read.</exception>
        /// <exception cref="CommException">A comm. error occured.</exception>
        public byte[] read()
        {
            byte[] wpa = null;
            if (udp_comm == null) throw new CommClosedException();
            try
            {
                IPEndPoint ep = null;
                // Receive needs a blocking socket to honour ReceiveTimeout; forcing it here keeps
                // the timeout path working even if the socket was switched to non-blocking
                // elsewhere.
                udp_comm.Client.Blocking = true;
                // The UdpClient was created with a remote host, so Receive only returns datagrams
                // from that host and port; the sender endpoint is not needed.
                wpa = udp_comm.Receive(ref ep);
                if (wpa == null) throw new CommInvalidAnswerException();
                if (checker != null)
                {
                    wpa = checker.parse(wpa);
                }
                // The checker signals a rejected packet by returning null, so the result is
                // checked again after parsing.
                if (wpa == null) throw new CommInvalidAnswerException();
                return wpa;
            }
            catch (SocketException e)
            {
                // 10060 is the Winsock WSAETIMEDOUT code, raised when Receive blocks longer than
                // the ReceiveTimeout set by set_read_timeout; only this code is mapped to a
                // timeout, every other socket error becomes a generic CommException.
                if (e.NativeErrorCode == (int)SocketError.TimedOut)
                {
                    throw new CommTimeoutException();
                }
                else
                {
                    throw new CommException("unexpected socket exception: "
                        + e.NativeErrorCode + "." + e.Message);
                }
            }
        }

        /// <summary>
        /// Flush pending packets in the input queue.
        /// </summary>
        public void flush()
        {
            // Available counts queued bytes, so the loop drains datagrams until nothing is
            // waiting; it never blocks on an empty queue.
            if (udp_comm == null) throw new CommClosedException();
            while (udp_comm.Available > 0)
            {
                try
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    udp_comm.Receive(ref ep);
                }
                catch (Exception e)
                {
                    throw new CommException(e.Message);
                }
            }
        }

        /// <summary>
        /// Send as packet and read a reply from the communication stream.
        /// </summary>
        /// <param name="a_packet">Packet to send.</param>
        /// <returns>Packet was read.</returns>
        /// <exception cref="CommTimeoutException">A timeout occured.</exception>
        /// <exception cref="CommInvalidAnswerException">Invalid packet was read.</exception>
        /// <exception cref="CommException">A comm. error occured.</exception>
        public byte[] send_and_read(byte[] a_packet)
        {
            // The reply is read right after sending with no flush, so a late datagram still queued
            // from an earlier exchange is returned first.
            this.send(a_packet);
            return this.read();
        }
    }
}
