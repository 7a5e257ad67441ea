/*
 * Wraps a LibUsbDotNet device as a packet channel. open finds a device by vendor ID, product ID
 * and serial, then opens endpoint 2 for both reading and writing. send and read move one packet
 * each way, optionally passing it through an IPacketChecker that prepares outgoing packets and
 * parses incoming ones. close resets all device state and runs at the start of open, so the object
 * can be reopened. send_and_read chains send then read.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace ZennoRix.Communication
{
    public class CommUSB : ICommunicator
    {
        private UsbDevice dev;
        private UsbEndpointReader read_ep;
        private UsbEndpointWriter write_ep;
        private IPacketChecker packet_checker;
        /// <summary>
        /// Becomes true only after both endpoints are opened in open, and is cleared by every
        /// close.
        /// </summary>
        private bool connected_flag;
        private int read_timeout;
        private int write_timeout;

        public bool connected
        {
            get { return connected_flag; }
        }

        /// <summary>
        /// Lists every registered device matching the vendor and product IDs without opening any of
        /// them.
        /// </summary>
        public static UsbRegDeviceList search(UInt16 a_vid, UInt16 a_pid)
        {
            return UsbDevice.AllDevices.FindAll(new UsbDeviceFinder((int)a_vid, (int)a_pid));
        }

        public bool open(UInt16 a_vid, UInt16 a_pid, string a_serial)
        {
            bool ret;

            // Releases any earlier device first, so a repeated open replaces the previous handle
            // instead of keeping it.
            close();

            try
            {
                dev = UsbDevice.OpenUsbDevice(new UsbDeviceFinder((int)a_vid, (int)a_pid, a_serial));
                if (dev != null)
                {
                    // Configuration and interface claiming need the whole-device interface; when
                    // the cast yields null, the endpoints are opened without these steps.
                    IUsbDevice wholeUsbDevice = dev as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.SetConfiguration(1);
                        wholeUsbDevice.ClaimInterface(0);
                    }
                    read_ep = dev.OpenEndpointReader(ReadEndpointID.Ep02);
                    write_ep = dev.OpenEndpointWriter(WriteEndpointID.Ep02);

                    connected_flag = true;
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception)
            {
                // An exception during setup tears down partially opened state, so open returns
                // false instead of throwing and connected stays false.
                close();
                ret = false;
            }

            return ret;
        }

        public void close()
        {
            if (dev != null)
            {
                // The interface is released only while the device is still open; the references
                // are cleared either way.
                if (dev.IsOpen)
                {
                    IUsbDevice wholeUsbDevice = dev as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    dev.Close();
                }
                dev = null;

                write_ep = null;
                read_ep = null;
            }

            connected_flag = false;
        }

        public void set_read_timeout(Int32 a_to_ms)
        {
            read_timeout = a_to_ms;
        }

        public void set_write_timeout(Int32 a_to_ms)
        {
            write_timeout = a_to_ms;
        }

        public void set_pack_checker(IPacketChecker a_checker)
        {
            packet_checker = a_checker;
        }

        public void send(byte[] a_packet)
        {
            try
            {
                if (dev != null)
                {
                    byte[] send_packet;

                    if (dev.IsOpen == false)
                    {
                        throw new CommClosedException();
                    }

                    send_packet = a_packet;
                    if (packet_checker != null)
                    {
                        send_packet = packet_checker.prepare(a_packet);
                    }

                    ErrorCode ec = ErrorCode.None;
                    // The post-decrement gives three write attempts (try_cnt 3, 2, 1), stopping at
                    // the first ErrorCode.None; ec keeps the last attempt's result.
                    int try_cnt = 3;
                    while (try_cnt-- > 0)
                    {
                        int len;
                        ec = write_ep.Write(send_packet, write_timeout, out len);
                        if (ec == ErrorCode.None)
                        {
                            break;
                        }
                    }

                    if (ec != ErrorCode.None)
                    {
                        throw new CommRutimeErrException();
                    }
                }
                else
                {
                    throw new CommClosedException();
                }
            }
            catch (CommException e)
            {
                close();
                throw e;
            }
        }

        public byte[] read()
        {
            byte[] read_packet;

            if (dev != null)
            {
                if (dev.IsOpen)
                {
                    int len;

                    // Reads into a 1000-byte buffer, then trims it to the received length, so 12
                    // bytes received yield a 12-byte array before parsing.
                    read_packet = new byte[1000];
                    if (read_ep.Read(read_packet, read_timeout, out len) == ErrorCode.None)
                    {
                        if (len > 0)
                        {
                            Array.Resize(ref read_packet, len);

                            if (packet_checker != null)
                            {
                                read_packet = packet_checker.parse(read_packet);

                                // The checker marks a rejected packet by returning null.
                                if (read_packet == null)
                                {
                                    throw new CommInvalidAnswerException();
                                }
                            }
                        }
                        else
                        {
                            // A successful read of zero bytes is reported like a timeout; unlike
                            // send, read failures do not close the device.
                            throw new CommTimeoutException();
                        }
                    }
                    else
                    {
                        throw new CommTimeoutException();
                    }
                }
                else
                {
                    // A closed or absent device yields null here, whereas send throws
                    // CommClosedException in the same state.
                    return null;
                }
            }
            else
            {
                return null;
            }

            return read_packet;
        }

        public void flush()
        {
            if (read_ep != null)
            {
                read_ep.ReadFlush();
            }

            return;
        }

        public byte[] send_and_read(byte[] a_packet)
        {
            // send throws on any write failure, so read runs only after a successful write; its
            // null or packet is returned as is.
            send(a_packet);

            return read();
        }

        public CommUSB()
        {
            // A value of -1 is passed unchanged to Write and Read until the setters replace it.
            read_timeout = -1;
            write_timeout = -1;
        }
    }
}
