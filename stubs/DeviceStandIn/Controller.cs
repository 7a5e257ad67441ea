// Part of the device stand-in: a motion controller of the kinds DalroRa.DevCtl drives (the
// CYDEZO4x family and PLCME3), on UDP port 5000 (answering DiscoveryUDP through UdpDevice) or on a
// serial tty, the far end of the FTDI link. Once a host has sent it a packet it streams its state
// to that host every 20 ms: length-prefixed, CRC16 at the end, 78 bytes (90 for PLCME3, type 6).
// It takes numbered commands in order (a full trajectory buffer refuses one, and everything after
// it until that one comes again), reports the last index taken, and acts on them; it answers
// cmdFeatures with its features packet (sent instead of the state for 100 ms) and takes the
// broadcasts (Ethernet parameters, bootloader, lock) on port 5000. One line is printed per packet.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using DalroRa.Packets;
using ZennoRix.Tools;

namespace DeviceStandIn
{
    /// <summary>
    /// Kind Controller LINK ID VERSION: LINK is an IP address of the devices' namespace or a tty
    /// path; ID (hex, the top byte is the device type) is the serial the broadcasts name; VERSION
    /// in hex (major.minor.build as 8.8.16 bits).
    /// </summary>
    public class Controller : IStandIn
    {
        private const int TRAJ_CAPACITY = 100;         // trajectory points the buffer holds
        private const uint BCAST_SIGNATURE = 0x57AABBCC;
        private readonly object sync = new object();
        private readonly CRCTool crc = new CRCTool();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private uint id, version;
        private int stateLength;
        private bool bootloader;
        private Action<byte[]> toHost;                 // set by the first packet of a host
        private IPEndPoint peer;
        private DateTime lastPacket = DateTime.MinValue;

        // the controller
        private byte last;
        private int waitFor = -1;                      // index refused, the only one taken next
        private bool session;
        private byte job;
        private readonly int[] pos = new int[6], mode = new int[6], jog = new int[6], refPos = new int[6];
        private readonly DateTime[] modeEnd = new DateTime[6];
        private uint referenced;
        private bool error;
        private byte eNumber;
        private Errors eCode;
        private readonly uint[] ports = new uint[3];
        private uint trajIndex, trajCount;
        private readonly Queue<int[]> traj = new Queue<int[]>();
        private int featuresDue;                       // ticks the features packet goes instead of the state
        private bool softLimits;
        private readonly int[] lowLim = new int[6], highLim = new int[6];
        private readonly List<ushort> features = new List<ushort> { 1 };

        public void Run(string[] args)
        {
            id = Convert.ToUInt32(args[1], 16);
            version = Convert.ToUInt32(args[2], 16);
            stateLength = (id >> 24) == 6 ? 90 : 78;
            if (args[0].StartsWith("/"))
                OpenTty(args[0]);
            else
            {
                UdpDevice udp = new UdpDevice(IPAddress.Parse(args[0]), 5000);
                udp.OnDatagram = (d, from, bcast) =>
                {
                    lock (sync)
                    {
                        if (!bcast && !from.Equals(peer))
                        {
                            peer = from;
                            session = false;
                            toHost = data => udp.Send(data, from);
                        }
                        Take(d, bcast);
                    }
                };
                udp.Start(() => id, () => version, () => bootloader);
            }
            Program.Say("ready");
            while (true)
            {
                Thread.Sleep(20);
                byte[] state;
                lock (sync)
                {
                    Tick(0.02);
                    state = (toHost == null || bootloader) ? null : featuresDue > 0 ? Features() : State();
                    featuresDue = Math.Max(featuresDue - 1, 0);
                }
                if (state != null)
                    try { toHost(state); } catch (Exception e) { Program.Say("send failed: {0}", e.Message); }
            }
        }

        private void OpenTty(string path)
        {
            FileStream input = Program.OpenTty(path, FileAccess.Read);
            FileStream output = Program.OpenTty(path, FileAccess.Write);
            Action<byte[]> send = data => { output.Write(data, 0, data.Length); output.Flush(); };
            new Thread(() =>
            {
                while (true)
                {
                    byte[] head = ReadAll(input, 2);
                    int len = head[0] | head[1] << 8;
                    byte[] packet = new byte[Math.Max(len, 2)];
                    Array.Copy(head, packet, 2);
                    if (len > 2)
                        Array.Copy(ReadAll(input, len - 2), 0, packet, 2, len - 2);
                    lock (sync)
                    {
                        toHost = send;
                        Take(packet, false);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static byte[] ReadAll(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) Thread.Sleep(10); else got += r;
            }
            return b;
        }

        /// <summary>Takes one packet from the host (or a broadcast) and acts on it.</summary>
        private void Take(byte[] p, bool bcast)
        {
            if (p.Length < 6 || (p[0] | p[1] << 8) != p.Length || crc.crctablefast(p) != 0)
            {
                Program.Say("bad packet ({0} bytes)", p.Length);
                return;
            }
            Commands cmd = (Commands)p[2];
            byte idx = p[3];
            if (bcast || cmd == Commands.cmdBootloader || cmd == Commands.cmdLockDeviceBCast || cmd == Commands.cmdEthParmBCast)
            {
                Broadcast(cmd, p, bcast);
                return;
            }
            // A pause of a second or a new host starts a new session, whose first index is taken.
            if ((DateTime.Now - lastPacket).TotalMilliseconds > 1000)
                session = false;
            lastPacket = DateTime.Now;
            int ahead = (idx - last) & 0xFF;
            if (session && cmd != Commands.cmdReset && (waitFor >= 0 ? idx != waitFor : (ahead == 0 || ahead >= 128)))
            {
                Program.Say("skip #{0} {1}", idx, cmd);
                return;
            }
            if (cmd == Commands.cmdTrajectory && traj.Count + p[4] > TRAJ_CAPACITY)
            {
                waitFor = idx;
                Program.Say("refused #{0} {1}: buffer full", idx, cmd);
                return;
            }
            waitFor = -1;
            session = true;
            last = idx;
            try
            {
                Program.Say("#{0} {1} {2}", idx, cmd, Act(cmd, p));
            }
            catch (IndexOutOfRangeException)
            {
                Program.Say("#{0} {1} bad parameters", idx, cmd);
            }
        }

        private static int I(byte[] p, int at) { return (int)Convertor.ToUInt32(p, at); }

        private string Act(Commands cmd, byte[] p)
        {
            switch (cmd)
            {
                case Commands.cmdReset:
                    job = 0;
                    error = false;
                    traj.Clear();
                    trajIndex = trajCount = 0;
                    for (int a = 0; a < 6; a++) mode[a] = 0;
                    for (int i = 0; i < 3; i++) ports[i] = Convertor.ToUInt32(p, 56 + 4 * i);
                    return string.Format("discr={0} outputs={1:X}", I(p, 4), ports[0]);
                case Commands.cmdJog:
                    Start(p[8], 1, 0);
                    jog[p[8]] = I(p, 4);
                    return string.Format("axis={0} freq={1}", p[8], I(p, 4));
                case Commands.cmdHome:
                    // The axis byte is a mask: an axis homes together with those linked to it.
                    for (int a = 0; a < 6; a++)
                        if ((p[12] & (1 << a)) != 0)
                        {
                            Start(a, 2, 200);
                            refPos[a] = I(p, 8);
                        }
                    return string.Format("mask={0:X} freq={1} ref={2}", p[12], I(p, 4), I(p, 8));
                case Commands.cmdProbe:
                    Start(p[56], 3, 200);
                    refPos[p[56]] = pos[p[56]] + I(p, 8 + 4 * p[56]);
                    return string.Format("axis={0} freq={1} distance={2}", p[56], I(p, 4), I(p, 8 + 4 * p[56]));
                case Commands.cmdStopMoving:
                    for (int a = 0; a < 6; a++)
                        if ((p[4] & (1 << a)) != 0) mode[a] = 0;
                    if ((p[4] & 0x3F) == 0x3F) traj.Clear();
                    return string.Format("mask={0:X}", p[4]);
                case Commands.cmdEStop:
                    job = 2;
                    Fail(Errors.errEStopCmd);
                    traj.Clear();
                    for (int a = 0; a < 6; a++) mode[a] = 0;
                    ports[0] = ports[1] = ports[2] = 0;
                    return "";
                case Commands.cmdCoords:
                    for (int a = 0; a < 6; a++) pos[a] = I(p, 4 + 4 * a);
                    return string.Join(",", pos);
                case Commands.cmdSetOutputs:
                    for (int i = 0; i < 3; i++) ports[i] = Convertor.ToUInt32(p, 4 + 4 * i);
                    return string.Format("{0:X},{1:X},{2:X} spindle={3} pwm={4}", ports[0], ports[1], ports[2], I(p, 16), p[20]);
                case Commands.cmdSoftLimCfg:
                    lowLim[p[12]] = I(p, 4);
                    highLim[p[12]] = I(p, 8);
                    return string.Format("axis={0} low={1} high={2}", p[12], I(p, 4), I(p, 8));
                case Commands.cmdSoftLimCtl:
                    softLimits = p[4] != 0;
                    return softLimits ? "on" : "off";
                case Commands.cmdPinconfig:
                    // New pins hold the controller in e-stop until the host enables it.
                    job = 2;
                    Fail(Errors.errEStopInt);
                    return string.Format("estop-pin={0} x-home={1} step1={2} dir1={3}", p[5], p[18], p[38], p[44]);
                case Commands.cmdHLEnable:
                    job = 0;
                    error = false;
                    return "";
                case Commands.cmdEthParm:
                    return EthParams(p, 4);
                case Commands.cmdTrajectory:
                    int first = p[5] | p[6] << 8 | p[7] << 16;
                    for (int i = 0; i < p[4]; i++)
                    {
                        int[] d = new int[6];
                        for (int a = 0; a < 6; a++) d[a] = I(p, 8 + 24 * i + 4 * a);
                        traj.Enqueue(d);
                    }
                    trajCount = (uint)(first + p[4]);
                    return string.Format("index={0} count={1}", first, p[4]);
                case Commands.cmdFeatures:
                    for (int i = 4; i + 1 < p.Length - 2; i += 2)
                        if (!features.Contains(Convertor.ToUInt16(p, i))) features.Add(Convertor.ToUInt16(p, i));
                    featuresDue = 5;
                    return string.Join(",", features);
                case Commands.cmdTHC:
                    return string.Format("delta={0} max={1} min={2}", I(p, 4), I(p, 8), I(p, 12));
                case Commands.cmdFRO:
                    return p[4] + "%";
                default:
                    return BitConverter.ToString(p, 4, p.Length - 6);
            }
        }

        private void Broadcast(Commands cmd, byte[] p, bool bcast)
        {
            string how = bcast ? "broadcast" : "link";
            switch (cmd)
            {
                case Commands.cmdEthParm:
                    Program.Say("{0} {1} {2}", how, cmd, EthParams(p, 4));
                    return;
                case Commands.cmdEthParmBCast:
                    if (Convertor.ToUInt32(p, 4) == BCAST_SIGNATURE && Convertor.ToUInt32(p, 8) == id)
                        Program.Say("{0} {1} {2}", how, cmd, EthParams(p, 12));
                    return;
                case Commands.cmdBootloader:
                case Commands.cmdLockDeviceBCast:
                    if (Convertor.ToUInt32(p, 4) != id)
                        return;
                    if (cmd == Commands.cmdBootloader)
                        bootloader = true;
                    Program.Say("{0} {1}", how, cmd);
                    return;
            }
        }

        private static string EthParams(byte[] p, int at)
        {
            return string.Format("ip={0} mask={1} gate={2}", Convertor.UIntIPToString(Convertor.ToUInt32(p, at)),
                Convertor.UIntIPToString(Convertor.ToUInt32(p, at + 4)), Convertor.UIntIPToString(Convertor.ToUInt32(p, at + 8)));
        }

        private void Start(int axis, int aMode, int ms)
        {
            mode[axis] = aMode;
            modeEnd[axis] = DateTime.Now.AddMilliseconds(ms);
        }

        private void Fail(Errors code)
        {
            error = true;
            eNumber++;
            eCode = code;
        }

        /// <summary>Moves the axes on by dt seconds.</summary>
        private void Tick(double dt)
        {
            for (int a = 0; a < 6; a++)
            {
                if (mode[a] == 1)
                {
                    pos[a] += (int)(jog[a] * dt);
                    if (softLimits && (pos[a] < lowLim[a] || pos[a] > highLim[a]))
                    {
                        pos[a] = Math.Min(Math.Max(pos[a], lowLim[a]), highLim[a]);
                        mode[a] = 0;
                        Fail(Errors.errSoftLimit);
                    }
                }
                else if (mode[a] > 1 && DateTime.Now >= modeEnd[a])
                {
                    pos[a] = refPos[a];
                    if (mode[a] == 2) referenced |= 1u << a;
                    mode[a] = 0;
                }
            }
            if (traj.Count > 0 && job != 2)
            {
                int[] d = traj.Dequeue();
                for (int a = 0; a < 6; a++) pos[a] += d[a];
                trajIndex++;
            }
            if (job != 2)
                job = (byte)(traj.Count > 0 ? 1 : 0);
        }

        private byte[] State()
        {
            byte[] s = new byte[stateLength];
            Convertor.UInt16ToArray((ushort)stateLength, s, 0);
            s[2] = last;
            s[3] = job;
            uint active = 0, axes = 0;
            for (int a = 0; a < 6; a++)
            {
                if (mode[a] != 0 || job == 1) active |= 1u << a;
                axes |= (uint)mode[a] << (3 * a);
                Convertor.UInt32ToArray((uint)pos[a], s, (a + 3) * 4);
            }
            s[4] = (byte)(active | (error ? 0x80u : 0));
            s[5] = eNumber;
            s[6] = (byte)eCode;
            s[7] = (byte)referenced;
            Convertor.UInt32ToArray(axes, s, 8);
            Convertor.UInt32ToArray(trajIndex, s, 36);
            Convertor.UInt32ToArray(trajCount, s, 40);
            Convertor.UInt32ToArray((uint)(clock.ElapsedTicks * 1000000 / Stopwatch.Frequency), s, 44);
            Convertor.UInt32ToArray(version, s, 48);
            for (int i = 0; i < 3; i++) Convertor.UInt32ToArray(ports[i], s, 52 + 4 * i);
            Convertor.UInt32ToArray(0xFFFFFFFF, s, 68);         // no torch-height sensor
            return Sealed(s);
        }

        /// <summary>
        /// Features packet: byte 2 and 3 are the start and end of the list of 16-bit feature codes,
        /// then a reserved word, the count of protocol version pairs, a value, and the pairs.
        /// </summary>
        private byte[] Features()
        {
            int end = 4 + 2 * features.Count;
            byte[] f = new byte[end + 12 + 8 + 2];
            Convertor.UInt16ToArray((ushort)f.Length, f, 0);
            f[2] = 4;
            f[3] = (byte)end;
            for (int i = 0; i < features.Count; i++) Convertor.UInt16ToArray(features[i], f, 4 + 2 * i);
            Convertor.UInt32ToArray(1, f, end + 4);
            Convertor.UInt32ToArray(version >> 24, f, end + 8);
            Convertor.UInt32ToArray(2, f, end + 12);
            Convertor.UInt32ToArray(version >> 24, f, end + 16);
            return Sealed(f);
        }

        private byte[] Sealed(byte[] p)
        {
            ushort c = (ushort)crc.crctablefast(p, p.Length - 2);
            Convertor.UInt16ToArray(c, p, p.Length - 2);
            return p;
        }
    }
}
