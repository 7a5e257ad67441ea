// Part of the device stand-in: a device in bootloader mode, for the firmware flashers of 004. It
// keeps the image it is sent and prints its size and SHA-256 when told to start it.
//   Bootloader udp ADDRESS ID VERSION [busy=OFFSET]: found by DiscoveryUDP in bootloader mode; with
//     VERSION 2.x.x it takes version 2 frames sent to ADDRESS:5002, with 3.x.x version 3 frames
//     broadcast to port 5002.
//   Bootloader serial TTY ID VERSION [busy=OFFSET]: on a serial line (one end of a pty pair); answers
//     the legacy search sequence of DiscoveryUART (57600 baud) and takes version 3 frames.
//   Bootloader ftdi TTY: the far end of an FTDI adapter; answers the handshake of FtdiDevice.Initialize
//     (the command and answer are hidden strings, looked up as the flasher does).
// busy=OFFSET: the first write at OFFSET is not taken (the reply gives OFFSET again as next offset).
// ID and VERSION are hex; the top byte of ID is the device type.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZennoRix.Tools;

namespace DeviceStandIn
{
    public class Bootloader : IStandIn
    {
        // Version 2 commands (a 4-byte word) and version 3 commands (byte 6) share these values.
        private const uint ERASE = 1, WRITE = 2, START = 3;
        private uint id, version;
        private int busy = -1;
        private byte[] image = new byte[0];
        private readonly CRCTool crc16 = new CRCTool(), crc32 = new CRCTool();

        public void Run(string[] args)
        {
            crc16.Init(CRCTool.CRCCode.CRC16_CCITT_1);
            crc32.Init(CRCTool.CRCCode.LTC_32);
            if (args[0] == "ftdi")
            {
                Ftdi(args[1]);
                return;
            }
            id = Convert.ToUInt32(args[2], 16);
            version = Convert.ToUInt32(args[3], 16);
            if (args.Length > 4 && args[4].StartsWith("busy="))
                busy = int.Parse(args[4].Substring(5));
            if (args[0] == "serial")
            {
                Serial(args[1]);
                return;
            }
            IPAddress address = IPAddress.Parse(args[1]);
            new UdpDevice(address, 5000).Start(() => id, () => version, () => true);
            UdpDevice flash = new UdpDevice(address, 5002);
            flash.OnDatagram = (d, from, broadcast) =>
            {
                byte[] reply = version >> 24 == 2 ? (broadcast ? null : FrameV2(d)) : (broadcast ? FrameV3(d) : null);
                if (reply != null)
                    flash.Send(reply, from);
            };
            flash.Start(() => id, () => version, () => true);
            Program.Say("ready");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A version 2 frame: command word, then for a write offset, CRC-16 (bit 31 a flag) and data;
        /// the reply: command, status 0, 0 and for a write the next offset.
        /// </summary>
        private byte[] FrameV2(byte[] d)
        {
            uint cmd = Convertor.ToUInt32(d, 0);
            byte[] r = new byte[16];
            if (cmd == WRITE && d.Length >= 12)
            {
                uint offset = Convertor.ToUInt32(d, 4), sum = Convertor.ToUInt32(d, 8);
                bool good = (sum & 0xFFFF) == crc16.crctablefast(d, 12, d.Length - 12);
                Convertor.UInt32ToArray(Write(offset, d, 12, d.Length - 12, good, (sum & 0x80000000) != 0), r, 12);
            }
            else
                Command(cmd);
            Convertor.UInt32ToArray(cmd, r, 0);
            return r;
        }

        /// <summary>
        /// A version 3 frame: serial (3 bytes), type, length (2), command, 0, for a write the offset
        /// (3 bytes) and a flag byte (bit 0: last) and the data, then the low 16 bits of the CRC-32
        /// over the first length bytes. Frames for another device get no reply.
        /// </summary>
        private byte[] FrameV3(byte[] d)
        {
            if (d.Length < 10 || (Convertor.ToUInt32(d, 0) & 0xFFFFFF) != (id & 0xFFFFFF) || d[3] != id >> 24)
                return null;
            int length = d[4] | d[5] << 8;
            if (length + 2 > d.Length)
                return null;
            bool good = (ushort)crc32.crctablefast(d, length) == (d[length] | d[length + 1] << 8);
            byte cmd = d[6];
            byte[] r = new byte[cmd == WRITE ? 12 : 8];
            Convertor.UInt32ToArray(id, r, 0);
            r[4] = (byte)r.Length;
            r[5] = cmd;
            if (cmd == WRITE && length >= 12)
                Convertor.UInt32ToArray(Write(Convertor.ToUInt32(d, 8) & 0xFFFFFF, d, 12, length - 12, good, (d[11] & 1) != 0), r, 8);
            else if (!good)
                r[6] = 1;
            else
                Command(cmd);
            return r;
        }

        private void Command(uint cmd)
        {
            if (cmd == ERASE)
            {
                image = new byte[0];
                Program.Say("erase");
            }
            else if (cmd == START)
                using (SHA256 sha = SHA256.Create())
                    Program.Say("start {0} {1}", image.Length, BitConverter.ToString(sha.ComputeHash(image)).Replace("-", ""));
        }

        /// <summary>Takes a chunk at offset unless its CRC is wrong or it is the busy one; gives the next offset.</summary>
        private uint Write(uint offset, byte[] d, int start, int size, bool good, bool flag)
        {
            if (!good || offset == busy)
            {
                busy = -1;
                Program.Say("not taken {0}", offset);
                return offset;
            }
            if (image.Length < offset + size)
                Array.Resize(ref image, (int)offset + size);
            Array.Copy(d, start, image, offset, size);
            Program.Say("write {0} {1}{2}", offset, size, flag ? " flagged" : "");
            return offset + (uint)size;
        }

        /// <summary>
        /// The serial line: the 8-byte frames {1, 0, 0, b, 8, 0, 0, 0} (command 0) of DiscoveryUART,
        /// whose search sequence gives the id and whose device type byte alone the id and version,
        /// and version 3 frames.
        /// </summary>
        private void Serial(string tty)
        {
            byte[] search = SerialDevice.SEARCH_SEQUENCE;
            int matched = 0;
            using (FileStream line = Program.OpenTty(tty, FileAccess.Read), output = Program.OpenTty(tty, FileAccess.Write))
            {
                Program.Say("ready");
                byte[] head = new byte[8];
                while (true)
                {
                    ReadFull(line, head, 0, 8);
                    byte[] reply;
                    if (head[6] == 0)
                    {
                        matched = head[3] == search[matched] ? matched + 1 : head[3] == search[0] ? 1 : 0;
                        if (matched < search.Length && (matched > 0 || head[3] != id >> 24))
                            continue;
                        reply = new byte[12];
                        Convertor.UInt32ToArray(id, reply, 0);
                        Convertor.UInt32ToArray(version, reply, 8);
                        Program.Say(matched > 0 ? "search" : "version");
                        matched = 0;
                    }
                    else
                    {
                        byte[] d = new byte[(head[4] | head[5] << 8) + 2];
                        if (d.Length < 10)
                            continue;
                        head.CopyTo(d, 0);
                        ReadFull(line, d, 8, d.Length - 8);
                        reply = FrameV3(d);
                    }
                    if (reply != null)
                    {
                        output.Write(reply, 0, reply.Length);
                        output.Flush();
                    }
                }
            }
        }

        /// <summary>The FTDI handshake: the answer line to the command, whatever came before it.</summary>
        private void Ftdi(string tty)
        {
            string command = HiddenStrings.Table.Get(812), answer = HiddenStrings.Table.Get(1812) + "\n";
            using (FileStream line = Program.OpenTty(tty, FileAccess.Read), output = Program.OpenTty(tty, FileAccess.Write))
            {
                Program.Say("ready");
                string seen = "";
                byte[] b = new byte[1];
                while (line.Read(b, 0, 1) == 1)
                {
                    seen += (char)b[0];
                    if (!seen.EndsWith(command))
                        continue;
                    seen = "";
                    byte[] r = Encoding.ASCII.GetBytes(answer);
                    output.Write(r, 0, r.Length);
                    output.Flush();
                    Program.Say("handshake");
                }
            }
        }

        private static void ReadFull(Stream s, byte[] b, int at, int n)
        {
            while (n > 0)
            {
                int got = s.Read(b, at, n);
                if (got <= 0)
                    throw new EndOfStreamException();
                at += got;
                n -= got;
            }
        }
    }
}
