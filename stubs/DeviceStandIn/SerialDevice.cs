// Part of the device stand-in: a serial device on the far end of a socat pty pair, standing in for
// the controllers that DiscoveryUART and DiscoveryPLC find on a serial port. A pty carries no baud
// rate, so the device tells the host's probes apart by their bytes: the legacy byte sequence
// (57600: each byte in a frame 01 00 00 b 08 00 00 00), the framed requests (921600:
// A5 len cmd [data] [data2] crc16-ccitt, high byte first) and the text requests (19200), whose
// texts are the hidden strings DiscoveryUART and DiscoveryPLC send. It answers only the probes of
// its own protocol and takes the bootloader switch command of that protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZennoRix.Tools;

namespace DeviceStandIn
{
    /// <summary>
    /// Kind SerialDevice LINK PROTOCOL ID VERSION [badcrc|echo]: starts
    /// <c>socat pty,raw,echo=0,link=LINK pty,raw,echo=0,link=/tmp/serialdevice-PID</c> and serves
    /// the second end. PROTOCOL is legacy (57600 byte sequence), framed (921600 packets; badcrc
    /// spoils the CRC of its replies), ascii (19200 text; echo repeats the version request on a line
    /// before its reply) or plc (the PLC text request); ID and
    /// VERSION in hex, the device type in the top byte of ID. Any other PROTOCOL (none) answers nothing.
    /// </summary>
    public class SerialDevice : IStandIn
    {
        internal static readonly byte[] SEARCH_SEQUENCE = { 0x55, 0xAA, 0x33, 0xCC };
        private const byte SOF = 0xA5;
        private const string BOOT_REQ = "SWITCH_TO_BOOT_REQ()";

        private string protocol;
        private uint id, version;
        private bool badCrc, echo;
        private Stream rx, tx, hold;
        private readonly List<byte> buf = new List<byte>();
        private readonly List<byte> sequence = new List<byte>();
        private readonly CRCTool crc = new CRCTool();

        private static string Text(int id)
        {
            return HiddenStrings.Table.Get(id);
        }

        public void Run(string[] args)
        {
            string link = args[0];
            protocol = args[1];
            id = Convert.ToUInt32(args[2], 16);
            version = Convert.ToUInt32(args[3], 16);
            badCrc = args.Length > 4 && args[4] == "badcrc";
            echo = args.Length > 4 && args[4] == "echo";
            crc.Init(CRCTool.CRCCode.CRC16_CCITT_1);

            string own = Path.Combine(Path.GetTempPath(), "serialdevice-" + Process.GetCurrentProcess().Id);
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " pty,raw,echo=0,link=" + own) { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                // The links go first: a dangling one is not found again under MONO_IOMAP.
                foreach (string f in new[] { link, own })
                    try { File.Delete(f); } catch { }
                try { socat.Kill(); socat.WaitForExit(2000); } catch { }
            };
            while (!File.Exists(link) || !File.Exists(own))
                Thread.Sleep(20);
            // socat ends when the last opener of LINK closes it, and the host opens and closes the
            // port for every probe: the device holds LINK open (it never reads it).
            hold = Program.OpenTty(link, FileAccess.Read);
            rx = Program.OpenTty(own, FileAccess.Read);
            tx = Program.OpenTty(own, FileAccess.Write);
            new Thread(Serve) { IsBackground = true }.Start();
            Program.Say("ready");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            byte[] chunk = new byte[1024];
            while (true)
            {
                int n;
                try { n = rx.Read(chunk, 0, chunk.Length); } catch (IOException) { return; }
                if (n <= 0)
                    return;
                buf.AddRange(chunk.Take(n));
                while (buf.Count > 0 && Parse()) { }
            }
        }

        private void Send(byte[] data)
        {
            tx.Write(data, 0, data.Length);
            tx.Flush();
        }

        private void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>Takes one request or one stray byte off the front of buf; false when it needs more bytes.</summary>
        private bool Parse()
        {
            if (buf[0] == 1)
            {
                if (buf.Count < 8)
                    return false;
                byte b = buf[3];
                bool frame = buf[1] == 0 && buf[2] == 0 && buf[4] == 8;
                buf.RemoveRange(0, frame ? 8 : 1);
                if (frame)
                    LegacyByte(b);
                return true;
            }
            if (buf[0] == SOF)
            {
                if (buf.Count < 2 || buf.Count < 1 + buf[1])
                    return false;
                byte[] packet = buf.Take(1 + buf[1]).ToArray();
                if (packet.Length < 5 || crc.CalcCRCITT(packet, 1, packet[1]) != 0)
                {
                    buf.RemoveAt(0);
                    return true;
                }
                buf.RemoveRange(0, packet.Length);
                Framed(packet);
                return true;
            }
            string text = Encoding.ASCII.GetString(buf.ToArray());
            string[] requests = { Text(850), Text(914), Text(954), Text(962), BOOT_REQ };
            string request = requests.FirstOrDefault(r => text.StartsWith(r, StringComparison.Ordinal));
            if (request == null)
            {
                if (requests.Any(r => r.StartsWith(text, StringComparison.Ordinal)))
                    return false;
                buf.RemoveAt(0);
                return true;
            }
            buf.RemoveRange(0, request.Length);
            Ascii(request);
            return true;
        }

        /// <summary>The legacy protocol: the search sequence gives the id, the device type byte alone the version.</summary>
        private void LegacyByte(byte b)
        {
            if (protocol != "legacy")
                return;
            sequence.Add(b);
            if (sequence.SequenceEqual(SEARCH_SEQUENCE))
            {
                Program.Say("legacy search");
                Send(BitConverter.GetBytes(id));
                sequence.Clear();
            }
            else if (sequence.Count == 1 && b == (byte)(id >> 24))
            {
                Program.Say("legacy version");
                Send(BitConverter.GetBytes(id).Concat(new byte[4]).Concat(BitConverter.GetBytes(version)).ToArray());
                sequence.Clear();
            }
            else if (!SEARCH_SEQUENCE.Take(sequence.Count).SequenceEqual(sequence))
                sequence.Clear();
        }

        private void Framed(byte[] request)
        {
            if (protocol != "framed")
                return;
            switch (request[2])
            {
                case 1:
                    Program.Say("framed ping");
                    Send(request);
                    break;
                case 2:
                    Program.Say("framed version");
                    Send(Reply(request[2], version));
                    break;
                case 3:
                    Program.Say("framed serial");
                    Send(Reply(request[2], id));
                    break;
                case 4:
                    Program.Say("bootloader binary");
                    break;
            }
        }

        /// <summary>A framed reply: the command and a 32-bit value high byte first.</summary>
        private byte[] Reply(byte cmd, uint value)
        {
            byte[] r = { SOF, 8, cmd, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, 0, 0 };
            ulong c = crc.crctablefast(r, 1, 6) ^ (badCrc ? 1UL : 0);
            r[7] = (byte)(c >> 8);
            r[8] = (byte)c;
            return r;
        }

        private void Ascii(string request)
        {
            string nl = "\r\n";
            if (request == BOOT_REQ && (protocol == "ascii" || protocol == "plc"))
                Program.Say("bootloader ascii");
            else if (protocol == "ascii" && request == Text(954))
            {
                Program.Say("ascii 954");
                Send(nl);
            }
            else if (protocol == "ascii" && request == Text(962))
            {
                Program.Say("ascii id");
                Send(Text(0) + id.ToString("X8") + nl);
            }
            else if (protocol == "ascii" && request == Text(914))
            {
                Program.Say("ascii version");
                Send((echo ? request + nl : "") + Text(928) + " " + id.ToString("X8") + " " + Text(948) + " " + Ver() + nl);
            }
            else if (protocol == "plc" && request == Text(850))
            {
                // DiscoveryPLC splits the reply on the platform newline.
                Program.Say("plc info");
                Send(Text(860) + id.ToString("X8") + Text(872) + Environment.NewLine + Text(878) + Ver() + Text(872) + Environment.NewLine);
            }
        }

        private string Ver()
        {
            return string.Format("{0}.{1}.{2}", version >> 24, (version >> 16) & 255, version & 65535);
        }
    }
}
