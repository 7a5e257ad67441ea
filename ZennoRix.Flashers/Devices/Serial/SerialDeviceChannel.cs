/*
 * Talks to a UART device over a serial port at 57600 baud. Open reports failure as false instead
 * of throwing. Read waits up to the caller's timeout for the first byte, then gathers bytes until
 * the line goes quiet. It hands what it gathered to a packet checker built from the same
 * descriptor, and any failure along the way becomes ChannelException.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;
using PacketCheckers;
using ResourceStrings;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
namespace Devices.Serial {
    class SerialDeviceChannel : CommChannel {
        SerialPort port = null;
        Stream baseStream = null;
        IPacketChecker checker = null;
        public SerialDeviceChannel(DevDescr descriptor) {
            UARTDevDescr uart = descriptor as UARTDevDescr;
            port = new SerialPort(uart.PortName);
            port.NewLine = Converter.GetResource(984);
            port.Encoding = Encoding.Default;
            port.BaudRate = 57600;
            checker = new PacketChecker(descriptor);
        }
        public bool Open() {
            try {
                port.Open();
            }
            catch {
                return false;
            }
            baseStream = port.BaseStream;
            return true;
        }
        public void Close() {
            port.Close();
        }
        public void Write(byte[] data) {
            port.Write(data, 0, data.Length);
        }
        public byte[] Read(int timeout) {
            int size = 1000, count = 0;
            byte[] buffer = new byte[size];
            // The caller's timeout covers only the first byte, and failing to get it for any
            // reason becomes ChannelException.
            port.ReadTimeout = timeout;
            try {
                buffer[count] = ReadNextByte();
                count++;
            }
            catch {
                throw new ChannelException();
            }
            // After the first byte, 150 ms with no new byte marks the end of the packet.
            port.ReadTimeout = 150;
            try {
                for (; count < size; count++) buffer[count] = ReadNextByte();
            }
            catch (TimeoutException) {
                Byte[] received = new byte[count];
                Array.Copy(buffer, received, count);
                Byte[] parsed = checker.parse(received);
                if (parsed == null) throw new ChannelException();
                return parsed;
            }
            catch {
                throw new ChannelException();
            }
            // Reached only when 1000 bytes arrive without a 150 ms pause.
            return null;
        }
        private byte ReadNextByte() {
            return (byte)port.ReadByte();
        }
    }
}
