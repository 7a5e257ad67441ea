/*
 * Talks to a torch height control device over UDP. It finds devices by broadcasting a discovery
 * packet from every IPv4 Ethernet and Wi-Fi address, and connects to one device address. It then
 * runs a background reader that turns incoming datagrams into measurement, calibration or ident
 * events. Connect starts the reader before it sends the discovery and subscribe packets, and the
 * reader's first packet from the device moves the state to Connected. _connectionState and
 * _udpClient are shared by the caller's thread and the reader. Outgoing packets share one header:
 * signature at offset 0, command at 4, length at 5, checksum at 6, flags at 7 and payload from 8.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace ZennoRix.THC {
    public class THCControl {
        public delegate void ReceiveDataDelegate(THCData data);
        public delegate void ReceiveCalibrationDelegate(THCCalibrationData data);
        public delegate void ReceiveIdentDelegate(IPDevDescr device);
        /// <summary>
        /// Connect runs UDPReaderProc asynchronously through this delegate's BeginInvoke; the
        /// IAsyncResult it returns is kept in _reader so Disconnect can wait for the loop to
        /// finish.
        /// </summary>
        delegate void ReaderProcDelegate(THCControl instance);

        public event ReceiveDataDelegate OnReceive;
        public event ReceiveCalibrationDelegate OnCalibrationData;
        public event ReceiveIdentDelegate OnIdentData;

        /// <summary>
        /// The state moves NotConnected to Connecting in Connect, then to Connected on the reader's
        /// first packet from _destIP. Disconnect sets Disconnecting, and CloseConnection returns it
        /// to NotConnected.
        /// </summary>
        enum ConnectionState {
            NotConnected = 0,
            Connecting = 1,
            Connected = 2,
            Disconnecting = 3
        };
        /// <summary>
        /// The default remote endpoint is set by Connect, so the send methods that take no endpoint
        /// go to the connected device. CloseConnection leaves the client closed, which is why
        /// Connect builds a new one.
        /// </summary>
        private System.Net.Sockets.UdpClient _udpClient = null;
        /// <summary>
        /// Datagrams whose sender address differs from this are ignored by the reader.
        /// </summary>
        private System.Net.IPAddress _destIP = null;
        private ConnectionState _connectionState = ConnectionState.NotConnected;
        /// <summary>
        /// Stays null until Connect first starts the reader.
        /// </summary>
        private System.IAsyncResult _reader;
        /// <summary>
        /// Built on a separate thread, so it stays null until the THCLogger constructor returns.
        /// Every use checks for null, and messages logged before then are dropped.
        /// </summary>
        THCLogger _logger = null;
        private Thread _loggingThread = null;

        public bool online {
            get { return _connectionState == ConnectionState.Connected; }
        }

        public bool connecting {
            get { return _connectionState == ConnectionState.Connecting; }
        }

        /// <summary>
        /// With a_logging true the logger gets a fixed log name; the UdpClient created here is
        /// replaced on the first Connect.
        /// </summary>
        public THCControl(bool a_logging, string a_first_string) {
            if (a_logging) {
                _loggingThread = new Thread(() => _logger = new THCLogger("Logs\\thc++", a_first_string));
                _loggingThread.Start();
            }

            _udpClient = new UdpClient();
        }

        /// <summary>
        /// A null a_logname means no logging.
        /// </summary>
        public THCControl(string a_logname, string a_first_string) {
            if (a_logname != null) {
                _loggingThread = new Thread(() => _logger = new THCLogger(a_logname, a_first_string));
                _loggingThread.Start();
            }
            _udpClient = new UdpClient();
        }

        /// <summary>
        /// Runs on the reader thread for one connection. Each pass starts a receive and waits up to
        /// 1500 ms, so the Disconnecting state is rechecked at least that often. A timeout closes
        /// the client; the loop then ends on Disconnecting or through the catch block.
        /// </summary>
        public static void UDPReaderProc(THCControl instance) {
            instance.Log("THCControl::UDPReaderProc()");

            byte[] rxdata = null;
            IPEndPoint remoteIPE = null;

            try {

                while (instance._connectionState != ConnectionState.Disconnecting) {

                    // No callback is given; completion is polled through the wait handle instead.
                    IAsyncResult r = instance._udpClient.BeginReceive(null, null);

                    if (r.AsyncWaitHandle.WaitOne(1500, false)) {
                        rxdata = instance._udpClient.EndReceive(r, ref remoteIPE);

                        // Only datagrams from the address passed to Connect are handled. The first
                        // such packet is what turns Connecting into Connected; a Disconnecting
                        // state is kept, so the loop ends.
                        if (rxdata != null && remoteIPE.Address.Equals(instance._destIP)) {
                            if (instance._connectionState == ConnectionState.Connecting) {
                                instance._connectionState = ConnectionState.Connected;
                            }
                            // Handlers for the events run on this reader thread, and ProcessPacket
                            // may itself close the connection.
                            instance.ProcessPacket(rxdata, remoteIPE);
                        }
                    } else {
                        if (instance._logger != null) {
                            instance._logger.AddString("THCControl::UDPReaderProc() -> timeout");
                        }

                        // Silence for 1.5 s counts as a lost device: the state becomes
                        // NotConnected and the socket is closed.
                        instance.CloseConnection();
                    }
                }
            } catch (Exception e) {
                if (instance._logger != null) {
                    instance._logger.AddString("THCControl::UDPReaderProc() -> Exception: " + e.Message + " -> _connectionState = ConnectionState.NotConnected");
                }

                instance.CloseConnection();
                return;
            }
            if (instance._logger != null) {
                instance._logger.AddString("THCControl::UDPReaderProc() -> disconnecting");
            }

            // When this method returns, the async call completes, which releases the wait in
            // Disconnect.
            instance.CloseConnection();
        }

        /// <summary>
        /// Parsers are tried in a fixed order: measurement, then calibration, then ident, and the
        /// first non-null result is handled. ParseReceivedData rejects the calibration marker, so a
        /// long calibration reply is never taken as a measurement. A datagram matching none of the
        /// three, or an exception in a parser or handler, closes the connection.
        /// </summary>
        private void ProcessPacket(byte[] rxdata, IPEndPoint remoteIPE) {

            try {
                THCData thcd = ParseReceivedData(rxdata);

                if (thcd != null) {
                    if (_logger != null) {
                        _logger.AddTHCData(thcd);
                    }

                    if (OnReceive != null) {
                        OnReceive(thcd);
                    }
                    return;
                }

                THCCalibrationData tcd = ParseReceivedCalibrationData(rxdata);

                if (tcd != null) {
                    if (_logger != null) {
                        _logger.AddTHCCalibration(tcd);
                    }

                    if (OnCalibrationData != null) {
                        OnCalibrationData(tcd);
                    }
                    return;
                }

                IPDevDescr ds = ParseServerDescriptor(rxdata, rxdata.Length, remoteIPE);

                if (ds != null) {
                    if (OnIdentData != null) {
                        OnIdentData(ds);
                    }
                } else {
                    CloseConnection();
                }
            } catch {
                CloseConnection();
            }

        }

        /// <summary>
        /// Milliseconds since 1970-01-01 in UTC, as a double with fractional milliseconds.
        /// </summary>
        private static double GetTimestamp() {
            return (DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Merges the devices found by DiscoveryUDP.Search with replies to its own broadcast from
        /// each local IPv4 address. Blocks for at least 200 ms, and returns each device at most
        /// once by Equals against the list it already has.
        /// </summary>
        public static IPDevDescr[] DiscoverDevices() {
            List<DevDescr> discDevices = DiscoveryUDP.Search(DevFamily.UDP);

            // Get all IP addresses
            List<IPAddress> ipaddrs = new List<IPAddress>();

            // Interfaces are filtered only by type, not by operational status, so addresses of
            // interfaces that are down are tried as well. Binding may fail for those.
            NetworkInterface[] ni = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < ni.Length; i++) {
                if (ni[i].NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    ni[i].NetworkInterfaceType == NetworkInterfaceType.Ethernet) {

                    foreach (UnicastIPAddressInformation unicastAddress in ni[i].GetIPProperties().UnicastAddresses) {
                        if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork) {
                            ipaddrs.Add(unicastAddress.Address);
                        }
                    }
                }
            }

            // One slot for each local address; a slot stays null if binding fails.
            System.Net.Sockets.Socket[] ss = new System.Net.Sockets.Socket[ipaddrs.Count];

            // Create broadcast recv sockets on all network cards
            int num_adapters = 0;

            // Discovery packet
            byte[] discoveryPacket = FillChecksum(CreateDiscoveryPacket());

            // Send broadcast request on all interfaces
            try {

                foreach (IPAddress ipaddr in ipaddrs) {
                    ss[num_adapters] = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try {
                        // If Bind fails, the socket is closed and the slot is reused for the next
                        // address because num_adapters is not advanced. Unused slots stay null and
                        // are skipped when reading.
                        ss[num_adapters].Bind(new IPEndPoint(ipaddr, 0));
                    } catch {
                        ss[num_adapters].Close();
                        ss[num_adapters] = null;
                        continue;
                    }
                    ss[num_adapters].EnableBroadcast = true;
                    // Non-blocking, so ReceiveFrom throws a SocketException once no more datagrams
                    // are queued; that is what ends the read loop for each socket.
                    ss[num_adapters].Blocking = false;
                    // Binding to each local address makes the broadcast leave on that interface.
                    ss[num_adapters].SendTo(discoveryPacket, new IPEndPoint(IPAddress.Broadcast, THCConstants.cADCPort));

                    num_adapters++;
                }
            } catch (Exception e) {
                throw new Exception("Search send failed: " + e.Message);
            }

            // Wait for response
            System.Threading.Thread.Sleep(200);

            ArrayList foundDevices = new ArrayList();
            // One buffer is reused for every reply; ParseServerDescriptor is given the received
            // count n, so leftover bytes from a longer earlier reply are not counted.
            byte[] recv = new byte[3000];

            foreach (System.Net.Sockets.Socket s in ss) {
                if (s == null) {
                    continue;
                }
                try {
                    EndPoint ep = new IPEndPoint(IPAddress.Any, THCConstants.cADCPort);
                    int n;

                    while ((n = s.ReceiveFrom(recv, ref ep)) != 0) {
                        IPDevDescr dsdescr = ParseServerDescriptor(recv, n, ep);
                        if (dsdescr != null && foundDevices.BinarySearch(dsdescr) < 0) {
                            foundDevices.Add(dsdescr);
                        }

                        ep = new IPEndPoint(IPAddress.Any, 5001);
                    }
                } catch (SocketException) {
                    // Timed out
                } catch (Exception e) {
                    throw new Exception("Search read failed: " + e.Message);
                } finally {
                    s.Close();
                }
            }

            // Contains uses Equals, so a device already reported by DiscoveryUDP.Search is not
            // added twice.
            foreach (object found in foundDevices) {
                IPDevDescr dev = found as IPDevDescr;
                if (!discDevices.Contains(dev)) {
                    discDevices.Add(dev);
                }
            }

            IPDevDescr[] retDevices = new IPDevDescr[discDevices.Count];
            discDevices.CopyTo(retDevices);

            return retDevices;
        }

        /// <summary>
        /// Runs a full discovery and logs each device found. It returns the first device equal to
        /// a_device whose BLMode is false. ParseServerDescriptor sets BLMode when the ident reply's
        /// address field was zero. Returns null if none matches.
        /// </summary>
        public static IPDevDescr SearchDevice(DevDescr a_device, THCLogger a_logger) {
            IPDevDescr[] sd = DiscoverDevices();
            for (int i = 0; i < sd.Length; i++) {
                IPDevDescr dd = sd[i];
                if (a_logger != null) {
                    a_logger.AddString("Device was found: " + dd.ToString());
                }
                if (dd.Equals(a_device)) {
                    if (dd.BLMode) {
                        continue;
                    }
                    return dd;
                }
            }
            return null;
        }

        public static IPDevDescr SearchDevice(DevDescr a_device) {
            return SearchDevice(a_device, null);
        }

        public void Connect(DevDescr device) {
            if (_logger != null) {
                _logger.AddString("THCControl::Connect(" + device.ToString() + ")");
            }

            // If the device is not found, the method returns without any error and the state stays
            // NotConnected.
            IPDevDescr ddesc = SearchDevice(device);
            if (ddesc == null) {
                return;
            }

            Connect(ddesc.Address);
        }

        /// <summary>
        /// Does nothing unless the state is NotConnected. It returns before the device answers, and
        /// online turns true only when the reader receives the first packet from destIP.
        /// </summary>
        public void Connect(System.Net.IPAddress destIP) {
            if (_connectionState != ConnectionState.NotConnected) {
                return;
            }

            if (_logger != null) {
                _logger.AddString("THCControl::Connect(" + destIP.ToString());
            }

            // Any previous client is closed here, and a fresh one is needed because
            // CloseConnection leaves the old one unusable.
            _udpClient.Close();
            _udpClient = new UdpClient();

            _destIP = destIP;

            // Start connecting
            try {
                // The state must be Connecting before the reader starts, or its loop condition and
                // promotion to Connected would not apply.
                _connectionState = ConnectionState.Connecting;
                _udpClient.Connect(_destIP, THCConstants.cADCPort);

                {
                    ReaderProcDelegate caller = new ReaderProcDelegate(UDPReaderProc);
                    // The reader is started before the discovery and subscribe packets go out, so
                    // the device's first reply is not missed.
                    _reader = caller.BeginInvoke(this, null, null);
                }

                SendDiscoveryPacket();

                SendSubscribePacket(true);

            } catch (Exception e) {
                if (_logger != null) {
                    _logger.AddString("THCControl::Connect() -> Exception: " + e.Message + " -> _connectionState = ConnectionState.NotConnected");
                }
                // Any failure here, including a failed UdpClient.Connect, leaves the state
                // NotConnected and the client closed.
                CloseConnection();
                return;
            }
        }

        /// <summary>
        /// Sends the unsubscribe packet three times, then sets Disconnecting and blocks until the
        /// reader returns, which can take up to about 1.5 s. Exceptions are swallowed, and with the
        /// state NotConnected nothing happens.
        /// </summary>
        public void Disconnect() {
            if (_connectionState != ConnectionState.NotConnected) {
                try {
                    if (_connectionState == ConnectionState.Connected || _connectionState == ConnectionState.Connecting) {
                        SendSubscribePacket(false);
                    }
                    _connectionState = ConnectionState.Disconnecting;
                    _reader.AsyncWaitHandle.WaitOne();
                } catch {

                }
            }
        }

        /// <summary>
        /// Called from the reader thread, from ProcessPacket and from a failed Connect. The state
        /// becomes NotConnected before the socket is closed.
        /// </summary>
        private void CloseConnection() {
            Log("THCControl::CloseConnection()");

            _connectionState = ConnectionState.NotConnected;
            _udpClient.Close();
        }

        public void Log(string a_message) {
            if (_logger != null) {
                _logger.AddString(a_message);
            }
        }

        /// <summary>
        /// Enabling builds a new logger on its own thread, replacing the current one once it is
        /// built. Disabling only drops the reference.
        /// </summary>
        public void Logging(bool a_enabled, string a_log_name, string a_first_string) {
            if (a_enabled) {
                _loggingThread = new Thread(() => _logger = new THCLogger(a_log_name, a_first_string));
                _loggingThread.Start();
            } else {
                _logger = null;
            }
        }

        private void SendDiscoveryPacket() {
            Log("THCControl::SendDiscoveryPacket()");
            byte[] packet = CreateDiscoveryPacket();
            // FillChecksum writes into packet and returns the same array, so packet.Length is
            // still the length sent.
            _udpClient.Send(FillChecksum(packet), packet.Length);
        }

        /// <summary>
        /// Logged, then sent three times through SendPacket; send errors are ignored.
        /// </summary>
        public void SendVoltagePacket(double SetVoltage, double MaxVoltage, double Hysteresis, uint TableNumber) {
            if (_logger != null) {
                _logger.AddTHCVoltage(SetVoltage, MaxVoltage, Hysteresis);
            }
            SendPacket(CreateVoltagePacket(SetVoltage, MaxVoltage, Hysteresis, TableNumber));
        }

        public void SendControlPacket(bool TorchOn, bool arc_ok_used, int reg_delay_ms, int arc_fail_ms, int pierce_delay_ms) {
            if (_logger != null) {
                _logger.AddTHCTorch(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms);
            }
            SendPacket(CreateControlPacket(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms));
        }

        /// <summary>
        /// Broadcast through CommUDP rather than the connected client, so it works without Connect.
        /// </summary>
        public void SendChangeIPPacket(UInt32 Serial, UInt32 addr, UInt32 mask, UInt32 gw) {
            Log("THCControl::SendChangeIPPacket()");
            SendDatagram(CreateChangeIPPacket(Serial, addr, mask, gw));
        }

        /// <summary>
        /// Sends the serial with address, mask and gateway all zero.
        /// </summary>
        public void SendChangeIPPacket(UInt32 Serial) {
            Log("THCControl::SendChangeIPPacket()");
            SendDatagram(CreateChangeIPPacket(Serial, 0, 0, 0));
        }

        public void SendIPDefault(UInt32 Serial) {
            Log("THCControl::SendIPDefault()");
            // Addressed to one serial with fixed address, mask and gateway constants.
            SendDatagram(CreateChangeIPPacket(Serial, 0x0C0AA8C0, 0x00FFFFFF, 0x0));
        }

        /// <summary>
        /// Same constants as SendIPDefault, with the serial field set to 0xFFFFFFFF.
        /// </summary>
        public static void SendIPDefaultBCast() {
            SendDatagram(CreateChangeIPPacket(0xFFFFFFFF, 0x0C0AA8C0, 0x00FFFFFF, 0x0));
        }

        /// <summary>
        /// Uses the layout without a serial field, so the address starts at offset 8.
        /// </summary>
        public static void SendIPDefaultBCastOldStyle() {
            SendDatagram(CreateChangeIPPacketOld(0x0C0AA8C0, 0x00FFFFFF, 0x0));
        }

        /// <summary>
        /// Address and port are both zero in the packet.
        /// </summary>
        public void SendSubscribePacket(bool subcsribe) {
            Log("THCControl::SendSubscribePacket()");
            SendSubscribePacket(0, 0, subcsribe);
        }

        public void SendSubscribePacket(UInt32 addr1, UInt16 port1, bool subcsribe) {
            Log("THCControl::SendSubscribePacket()");
            SendPacket(CreateSubscribePacket(addr1, port1, subcsribe));
        }

        public void SendCalibrationFlushPacket(UInt32 TableNumber) {
            Log("THCControl::SendCalibrationFlushPacket()");
            SendPacket(CreateCalibrationPacketFlush(TableNumber));
        }

        /// <summary>
        /// Unlike the voltage and control senders, the calibration packets below go out once
        /// through SendRawPacket.
        /// </summary>
        public void SendCalibrationPacket(double CurrVoltage, UInt32 TableNumber) {
            Log("THCControl::SendCalibrationPacket()");
            SendRawPacket(CreateCalibrationPacketStore(CurrVoltage, TableNumber));
        }

        public void SendCalibrationPacket(THCCalTable a_table, UInt32 TableNumber) {
            Log("THCControl::SendCalibrationPacket()");
            SendRawPacket(CreateCalibrationPacket(a_table.GetPacketData(), TableNumber));
        }

        /// <summary>
        /// Broadcast carrying the device's serial, so no connection is needed.
        /// </summary>
        public static void SendBootloaderPacket(IPDevDescr a_device) {
            SendDatagram(CreateBootloaderPacket(a_device));
        }

        public void SendCalibrationGetPacket(UInt32 TableNumber) {
            Log("THCControl::SendCalibrationGetPacket()");
            SendRawPacket(CreateCalibrationPacketGet(TableNumber));
        }

        /// <summary>
        /// Sets the buffer size from the command and fills the common header. Checksum byte 6 and
        /// flags byte 7 stay zero here. CMD_CALIBRATION_TAB_SET has no fixed size;
        /// CreateCalibrationPacket builds it by hand.
        /// </summary>
        static byte[] CreateCommandPacket(Commands cmd) {
            int len;

            switch (cmd) {
                case Commands.CMD_SET_VOLTAGE:
                    len = THCConstants.cVoltagePackSize;
                    break;

                case Commands.CMD_CONTROL:
                    len = THCConstants.cControlPackSize;
                    break;

                case Commands.CMD_CALIBRATION:
                    len = THCConstants.cCalibrationPackSize;
                    break;

                case Commands.CMD_CALIBRATION_GET:
                    len = THCConstants.cCalibrationGetPackSize;
                    break;

                case Commands.CMD_BOOTLOADER:
                    len = THCConstants.cBootloaderPackSize;
                    break;

                case Commands.CMD_CALIBRATION_TAB_SET:
                    throw new Exception("Do not use THCControl::CreateCommandPacket with CMD_CALIBRATION_TAB_SET");

                case Commands.CMD_SUBSCRIBE:
                case Commands.CMD_UNSUBSCRIBE:
                    len = THCConstants.cSubscribePackSize;
                    break;

                case Commands.CMD_DISCOVER:
                    len = THCConstants.cDiscoverPackSize;
                    break;

                case Commands.CMD_CHANGE_IP:
                    len = THCConstants.cChangeIPPackSize;
                    break;

                default:
                    throw new Exception("Do not use THCControl::CreateCommandPacket with CMD_CALIBRATION_TAB_SET");
            }

            byte[] cbuff = new byte[len];

            Convertor.UInt32ToArray(THCConstants.cTHCSignature, cbuff, 0);

            // Byte 4 holds the command code and byte 5 the total packet length.
            cbuff[4] = (byte)cmd;
            cbuff[5] = (byte)len;

            return cbuff;
        }

        public static byte[] CreateDiscoveryPacket() {
            return CreateCommandPacket(Commands.CMD_DISCOVER);
        }

        /// <summary>
        /// The three delays are cast to 16 bits and written at offsets 8, 10 and 12. Byte 7 bit 0
        /// is torch on and bit 1 is arc-OK use; for example TorchOn true and UseArcOk true give
        /// 0x03, and false with true gives 0x02.
        /// </summary>
        static byte[] CreateControlPacket(bool TorchOn, bool UseArcOk, int reg_delay, int arc_ok_fail_delay, int pierce_delay) {
            byte[] c = CreateCommandPacket(Commands.CMD_CONTROL);
            Convertor.UInt16ToArray((UInt16)reg_delay, c, 8);
            Convertor.UInt16ToArray((UInt16)arc_ok_fail_delay, c, 10);
            Convertor.UInt16ToArray((UInt16)pierce_delay, c, 12);

            if (TorchOn) {
                c[7] |= 0x01;
            } else {
                c[7] = 0;
            }

            if (UseArcOk) {
                c[7] |= 0x02;
            }

            return c;
        }

        /// <summary>
        /// Serial at offset 8, address at 12, mask at 16, gateway at 20.
        /// </summary>
        static byte[] CreateChangeIPPacket(UInt32 Serial, UInt32 addr, UInt32 mask, UInt32 gw) {
            byte[] IPPacket = CreateCommandPacket(Commands.CMD_CHANGE_IP);
            Convertor.UInt32ToArray(Serial, IPPacket, 8);
            Convertor.UInt32ToArray(addr, IPPacket, 12);
            Convertor.UInt32ToArray(mask, IPPacket, 16);
            Convertor.UInt32ToArray(gw, IPPacket, 20);
            return IPPacket;
        }

        static byte[] CreateChangeIPPacketOld(UInt32 addr, UInt32 mask, UInt32 gw) {
            byte[] IPPacket = CreateCommandPacket(Commands.CMD_CHANGE_IP);
            Convertor.UInt32ToArray(addr, IPPacket, 8);
            Convertor.UInt32ToArray(mask, IPPacket, 12);
            Convertor.UInt32ToArray(gw, IPPacket, 16);
            return IPPacket;
        }

        static byte[] CreateChangeIPPacket() {
            byte[] IPPacket = CreateCommandPacket(Commands.CMD_CHANGE_IP);
            Convertor.UInt32ToArray((UInt32)0, IPPacket, 8);
            return IPPacket;
        }

        /// <summary>
        /// bldev must be a DevDescr, since it is cast to one to read Serial.
        /// </summary>
        static byte[] CreateBootloaderPacket(Object bldev) {
            byte[] IPPacket = CreateCommandPacket(Commands.CMD_BOOTLOADER);
            Convertor.UInt32ToArray(((DevDescr)bldev).Serial, IPPacket, 8);
            return IPPacket;
        }

        static byte[] CreateSubscribePacket(UInt32 addr, UInt16 port, bool subcsribe) {
            byte[] sub = null;

            sub = CreateCommandPacket((subcsribe == true) ? Commands.CMD_SUBSCRIBE : Commands.CMD_UNSUBSCRIBE);
            Convertor.UInt32ToArray(addr, sub, 8);
            // The port is widened and written as a 32-bit value at offset 12.
            Convertor.UInt32ToArray(port, sub, 12);

            return sub;
        }

        /// <summary>
        /// Each voltage goes through THCData.ConvertDoubleToInternal and is written at offsets 8,
        /// 12 and 16. Only the low two bits of TableNumber are kept, so table 5 becomes 1.
        /// </summary>
        static byte[] CreateVoltagePacket(double Voltage, double VoltageMax, double VoltageHyst, UInt32 TableNumber) {
            byte[] rp;

            rp = CreateCommandPacket(Commands.CMD_SET_VOLTAGE);

            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(Voltage), rp, 8);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(VoltageMax), rp, 12);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(VoltageHyst), rp, 16);

            rp[7] = (byte)(TableNumber & 0x03);

            return rp;
        }

        static byte[] CreateCalibrationPacketFlush(UInt32 TableNumber) {
            byte[] c = CreateCommandPacket(Commands.CMD_CALIBRATION);
            // Table in bits 1 and 2 with bit 0 set; table 2 gives (2 << 1) | 1 = 0x05.
            c[7] = (byte) (((TableNumber & 0x03) << 1) | 0x01);
            return c;
        }

        static byte[] CreateCalibrationPacketStore(double CurrVoltage, UInt32 TableNumber) {
            byte[] c;
            c = CreateCommandPacket(Commands.CMD_CALIBRATION);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(CurrVoltage), c, 8);
            // Bit 0 is left clear, which tells this store apart from a flush; table 2 gives 0x04.
            c[7] = (byte) ((TableNumber & 0x03) << 1);
            return c;
        }

        /// <summary>
        /// The table bytes start at offset 8 after a hand-built header. The length in byte 5 is the
        /// total, header included, and the checksum is filled in when the packet is sent.
        /// </summary>
        static byte[] CreateCalibrationPacket(byte[] CalibrationData, UInt32 TableNumber) {
            int len = 8 + CalibrationData.Length;
            byte[] c = new byte[len];
            Convertor.UInt32ToArray(THCConstants.cTHCSignature, c, 0);
            Array.Copy(CalibrationData, 0, c, 8, CalibrationData.Length);
            c[5] = (byte)len;
            c[4] = (byte)Commands.CMD_CALIBRATION_TAB_SET;
            c[7] = (byte)(TableNumber & 0x03);
            return c;
        }

        static byte[] CreateCalibrationPacketGet(UInt32 TableNumber) {
            byte[] c;
            c = CreateCommandPacket(Commands.CMD_CALIBRATION_GET);
            c[7] = (byte)(TableNumber & 0x03);
            return c;
        }
        /// <summary>
        /// Plain byte sum that wraps modulo 256; for example 0xF0 + 0x20 gives 0x10.
        /// </summary>
        static byte CalculateChecksum(byte[] Data) {
            byte sum = 0;
            int x;

            for (x = 0; x < Data.Length; x++) {
                sum += Data[x];
            }

            return sum;
        }

        /// <summary>
        /// Byte 6 is cleared first so its old value is not counted. It is then set so that all
        /// bytes sum to 0 modulo 256: a sum of 0x10 gives 0xF0, and 0x10 + 0xF0 wraps to 0. A sum
        /// of 0 gives 256, which the byte cast turns into 0. The array is changed in place.
        /// </summary>
        static byte[] FillChecksum(byte[] Data) {
            Data[6] = 0;
            Data[6] = (byte)(256 - CalculateChecksum(Data));
            return Data;
        }

        static void SendDatagram(byte[] data) {
            CommUDP u = new CommUDP();
            u.send_bcast(FillChecksum(data), THCConstants.cADCPort);
        }

        /// <summary>
        /// Sends on the connected client; every exception is swallowed, including those from a
        /// client already closed by CloseConnection.
        /// </summary>
        void SendRawPacket(byte[] data) {
            try {
                _udpClient.Send(FillChecksum(data), data.Length);
            } catch {
                // All exceptions ignored!
            }
        }

        /// <summary>
        /// Unicast to the device's own address on the device port, using a new client.
        /// </summary>
        static void SendDatagram(byte[] data, IPDevDescr device) {
            System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(device.Address, THCConstants.cADCPort);

            UdpClient udpClient = new UdpClient();
            udpClient.Send(FillChecksum(data), data.Length, endPoint);
        }

        /// <summary>
        /// Each packet is sent three times; no reply is awaited between sends.
        /// </summary>
        void SendPacket(byte[] data) {
            SendRawPacket(data);
            SendRawPacket(data);
            SendRawPacket(data);
        }

        /// <summary>
        /// Accepts only a reply of exactly the ident size that starts with the signature; its
        /// checksum is not checked. The word at offset 4 is the flash version, 8 the serial and 12
        /// an address. A zero address is replaced by the sender's IP and marks the descriptor as
        /// BLMode. The name combines the version string and the serial as eight hex digits.
        /// </summary>
        static IPDevDescr ParseServerDescriptor(byte[] data, int DataCount, object remoteEp) {
            if (data.Length < DataCount) {
                return null;
            }
            if (DataCount != THCConstants.cIdentPackSize) {
                return null;
            }
            if (Convertor.ToUInt32(data, 0) != THCConstants.cTHCSignature) {
                return null;
            }

            FlashVer flashVer = new FlashVer(Convertor.ToUInt32(data, 4));

            uint serial = Convertor.ToUInt32(data, 8);
            uint address = Convertor.ToUInt32(data, 12);

            bool bsm = address != 0;

            if (!bsm) {
                address = Convertor.StringToUIntIp(((System.Net.IPEndPoint)remoteEp).Address.ToString());
            }

            return new IPDevDescr("OpenTHC_" + flashVer.VerStr + "_" + serial.ToString("x08"), new System.Net.IPAddress(address), null, null, serial.ToString("x08"), !bsm);
        }

        /// <summary>
        /// A measurement must be at least the measurement size, carry the signature and have a byte
        /// sum of zero. The word at offset 4 must not be the calibration marker.
        /// </summary>
        THCData ParseReceivedData(byte[] data) {
            if (data.Length < THCConstants.cMeasurementPackSize) {
                return null;
            }
            if (Convertor.ToUInt32(data, 0) != THCConstants.cTHCSignature) {
                return null;
            }
            if (Convertor.ToUInt32(data, 4) == THCConstants.cCalibrationDataMarker) {
                return null;
            }
            if (CalculateChecksum(data) != 0) {
                return null;
            }

            return new THCData(data);
        }

        /// <summary>
        /// Requires the signature, the calibration marker at offset 4 and a zero byte sum.
        /// </summary>
        THCCalibrationData ParseReceivedCalibrationData(byte[] data) {
            if (Convertor.ToUInt32(data, 0) != THCConstants.cTHCSignature) {
                return null;
            }
            if (Convertor.ToUInt32(data, 4) != THCConstants.cCalibrationDataMarker) {
                return null;
            }
            if (CalculateChecksum(data) != 0) {
                return null;
            }

            return new THCCalibrationData(data);
        }

    }
}
