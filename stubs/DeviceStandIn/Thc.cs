// Stands in for the torch-height-control (THC) unit that THClib (ZennoRix.THC.THCControl) talks to
// over UDP port 32453. Start: DeviceStandIn.exe Thc [ADDRESS [SERIAL-HEX [VERSION]]], in the
// devices' network namespace (defaults 10.77.0.3, 00001234, 1.0.5). It answers discovery with its
// 24-byte descriptor, streams a data packet every 30 ms to its subscriber, keeps four calibration
// tables (filled point by point or whole) and takes voltage, control, change-IP and bootloader
// packets. Every packet is a 4-byte magic, a command byte, a length byte, a checksum byte that
// makes all bytes sum to 0 and a flags/table byte; the unit's own packets carry their checksum in
// byte 11.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.Tools;

namespace DeviceStandIn
{
    public class Thc : IStandIn
    {
        const uint Magic = 0x57433246;
        const int Port = 32453;
        readonly object sync = new object();
        Socket any, own;                 // broadcasts arrive on "any"; "own" sends from the unit's address
        uint address, mask = 0x00FFFFFF, gw, serial, version;
        bool bootloader;
        IPEndPoint subscriber;
        double setVoltage, maxVoltage, hysteresis;
        bool torchOn, arcOkUsed;
        int regDelay, pierceDelay;
        DateTime torchSince, start = DateTime.Now;
        readonly List<KeyValuePair<uint, uint>>[] tables = { new List<KeyValuePair<uint, uint>>(), new List<KeyValuePair<uint, uint>>(),
            new List<KeyValuePair<uint, uint>>(), new List<KeyValuePair<uint, uint>>() };

        public void Run(string[] args)
        {
            address = Convertor.StringToUIntIp(args.Length > 0 ? args[0] : "10.77.0.3");
            serial = uint.Parse(args.Length > 1 ? args[1] : "00001234", NumberStyles.HexNumber);
            string[] v = (args.Length > 2 ? args[2] : "1.0.5").Split('.');
            version = (uint.Parse(v[0]) << 24) | (uint.Parse(v[1]) << 16) | uint.Parse(v[2]);
            any = Open(IPAddress.Any);
            own = Open(new IPAddress(address));
            new Thread(() => Listen(any)) { IsBackground = true }.Start();
            new Thread(() => Listen(own)) { IsBackground = true }.Start();
            Program.Say("ready");
            while (true)
            {
                Thread.Sleep(30);
                lock (sync)
                    if (subscriber != null)
                        Send(DataPacket(), subscriber);
            }
        }

        static Socket Open(IPAddress a)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.EnableBroadcast = true;
            try { s.Bind(new IPEndPoint(a, Port)); }
            catch (SocketException) { s.Close(); return null; }   // an address this namespace doesn't hold
            return s;
        }

        void Listen(Socket s)
        {
            var buf = new byte[1500];
            while (s != null)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = s.ReceiveFrom(buf, ref from); }
                catch (Exception) { return; }      // closed after an address change
                var p = new byte[n];
                Array.Copy(buf, p, n);
                lock (sync) Take(p, (IPEndPoint)from);
            }
        }

        void Take(byte[] p, IPEndPoint from)
        {
            if (p.Length < 8 || Convertor.ToUInt32(p, 0) != Magic || p[5] != p.Length || Sum(p) != 0)
            {
                Program.Say("dropped {0} bytes from {1}", p.Length, from);
                return;
            }
            int t = p[7];
            switch (p[4])
            {
                case 6: // discover
                    Program.Say("discover from {0}", from);
                    Send(Descriptor(), from);
                    break;
                case 8: // subscribe; address 0 means the sender
                    uint a = Convertor.ToUInt32(p, 8);
                    subscriber = a == 0 ? from : new IPEndPoint(a, (int)Convertor.ToUInt32(p, 12));
                    Program.Say("subscribe {0}", subscriber);
                    break;
                case 9:
                    subscriber = null;
                    Program.Say("unsubscribe {0}", from);
                    break;
                case 1:
                    setVoltage = Volt(p, 8); maxVoltage = Volt(p, 12); hysteresis = Volt(p, 16);
                    Program.Say(Inv("voltage set={0} max={1} hyst={2} table={3}", setVoltage, maxVoltage, hysteresis, t));
                    break;
                case 2:
                    if ((t & 1) != 0 && !torchOn) torchSince = DateTime.Now;
                    torchOn = (t & 1) != 0; arcOkUsed = (t & 2) != 0;
                    regDelay = Convertor.ToUInt16(p, 8); pierceDelay = Convertor.ToUInt16(p, 12);
                    Program.Say("control torch={0} arcok={1} reg={2} fail={3} pierce={4}", torchOn ? 1 : 0, arcOkUsed ? 1 : 0,
                        regDelay, Convertor.ToUInt16(p, 10), pierceDelay);
                    break;
                case 3: // bit 0 flush, bits 1-2 table; a store pairs the present reading with the voltage sent
                    var table = tables[(t >> 1) & 3];
                    if ((t & 1) != 0)
                    {
                        table.Clear();
                        Program.Say("calibration flush table={0}", (t >> 1) & 3);
                        break;
                    }
                    table.RemoveAll(e => e.Key == Raw());
                    table.Add(new KeyValuePair<uint, uint>(Raw(), Convertor.ToUInt32(p, 8)));
                    Program.Say(Inv("calibration store table={0} raw={1} volt={2}", (t >> 1) & 3, Raw(), Volt(p, 8)));
                    break;
                case 7: // a whole table: count at 8, flags at 10, 8-byte entries (raw, voltage) from 12, as THCCalTable builds it
                    tables[t & 3].Clear();
                    for (int i = 0; i < Convertor.ToUInt16(p, 8) && 20 + 8 * i <= p.Length; i++)
                        tables[t & 3].Add(new KeyValuePair<uint, uint>(Convertor.ToUInt32(p, 12 + 8 * i), Convertor.ToUInt32(p, 16 + 8 * i)));
                    Program.Say("calibration table={0} count={1}", t & 3, tables[t & 3].Count);
                    break;
                case 4:
                    Program.Say("calibration get table={0} count={1}", t & 3, tables[t & 3].Count);
                    Send(Calibration(tables[t & 3]), from);
                    break;
                case 10: // change IP of this serial, or of all with serial ffffffff; address 0 keeps it
                    if (Convertor.ToUInt32(p, 8) != serial && Convertor.ToUInt32(p, 8) != 0xFFFFFFFF)
                        break;
                    if (Convertor.ToUInt32(p, 12) != 0)
                    {
                        address = Convertor.ToUInt32(p, 12); mask = Convertor.ToUInt32(p, 16); gw = Convertor.ToUInt32(p, 20);
                        if (own != null) own.Close();
                        own = Open(new IPAddress(address));
                        Socket s = own;
                        new Thread(() => Listen(s)) { IsBackground = true }.Start();
                    }
                    Program.Say("change-ip {0} mask {1} gw {2}", new IPAddress(address), new IPAddress(mask), new IPAddress(gw));
                    break;
                case 5:
                    if (Convertor.ToUInt32(p, 8) != serial)
                        break;
                    bootloader = !bootloader;
                    subscriber = null;
                    Program.Say("bootloader {0}", bootloader ? "on" : "off");
                    break;
                default:
                    Program.Say("unknown command {0}", p[4]);
                    break;
            }
        }

        /// <summary>The simulated ADC reading: the arc voltage (the set voltage while the torch burns) in tenths, 12 bits.</summary>
        uint Raw()
        {
            return torchOn ? (uint)(setVoltage * 10) & 0xFFF : 0;
        }

        byte[] Descriptor()
        {
            var d = new byte[24];
            Convertor.UInt32ToArray(Magic, d, 0);
            Convertor.UInt32ToArray(version, d, 4);
            Convertor.UInt32ToArray(serial, d, 8);
            Convertor.UInt32ToArray(bootloader ? 0 : address, d, 12);   // zero: bootloader mode
            Convertor.UInt32ToArray(mask, d, 16);
            Convertor.UInt32ToArray(gw, d, 20);
            return d;
        }

        /// <summary>Time (ms) at 4, flags with the raw reading in bits 0-11 at 8, voltage at 12, currents at 16.</summary>
        byte[] DataPacket()
        {
            double on = torchOn ? (DateTime.Now - torchSince).TotalMilliseconds : -1;
            uint flags = Raw();
            if (on >= pierceDelay) flags |= 1u << 12 | 1u << 18;          // movement enabled, pierce over
            if (on >= regDelay) flags |= 1u << 13;                         // regulation enabled
            if (torchOn) flags |= 1u << 14 | 1u << 15;                     // torch on, arc ok
            var d = new byte[20];
            Convertor.UInt32ToArray(Magic, d, 0);
            Convertor.UInt32ToArray((uint)(DateTime.Now - start).TotalMilliseconds, d, 4);
            Convertor.UInt32ToArray(flags, d, 8);
            Convertor.UInt32ToArray(torchOn ? (uint)(setVoltage * 65536) : 0, d, 12);
            return Checked(d);
        }

        /// <summary>All ones at 4, count at 8, flags at 10 (bit 0: 32-bit entries), entries raw/voltage from 12.</summary>
        static byte[] Calibration(List<KeyValuePair<uint, uint>> table)
        {
            var d = new byte[12 + 8 * table.Count];
            Convertor.UInt32ToArray(Magic, d, 0);
            Convertor.UInt32ToArray(0xFFFFFFFF, d, 4);
            Convertor.UInt16ToArray((ushort)table.Count, d, 8);
            Convertor.UInt16ToArray(1, d, 10);
            for (int i = 0; i < table.Count; i++)
            {
                Convertor.UInt32ToArray(table[i].Key, d, 12 + 8 * i);
                Convertor.UInt32ToArray(table[i].Value, d, 16 + 8 * i);
            }
            return Checked(d);
        }

        static byte[] Checked(byte[] d)
        {
            d[11] = (byte)(256 - Sum(d));
            return d;
        }

        static byte Sum(byte[] d)
        {
            byte s = 0;
            foreach (byte b in d) s += b;
            return s;
        }

        static double Volt(byte[] p, int i)
        {
            return Convertor.ToUInt32(p, i) / 65536.0;
        }

        static string Inv(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        void Send(byte[] d, IPEndPoint to)
        {
            try { (own ?? any).SendTo(d, to); }
            catch (Exception e) { Program.Say("send to {0} failed: {1}", to, e.Message); }
        }
    }
}
