/*
 * Wraps the FTDI D2XX native library as an ICommunicator, moving raw byte packets between the
 * program and one USB device. open finds the device by serial number, stores the driver handle in
 * mHandle and sets timeouts, latency and transfer sizes; send and read then copy packets through
 * two fixed 3000-byte unmanaged buffers. mHandle equal to INVALID_HANDLE (0) means closed, and
 * flush, send and read check it before calling the driver. GetPorts closes any open port before
 * listing serials, so it belongs before open, not between reads. A CommException in send or flush
 * closes the port before it is rethrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZennoRix.Communication
{
    public class CommFTDI : ICommunicator
    {
        /// <summary>
        /// Carries an FT_STATUS code from the driver, with FTCodeStr giving its text.
        /// </summary>
        public class EFTDIException : Exception
        {
            private FT_STATUS mFTCode;

            public FT_STATUS FTCode
            {
                get { return mFTCode; }
            }

            public String FTCodeStr
            {
                // Maps each named FT_STATUS member to its identifier text, e.g. FT_IO_ERROR (4)
                // gives "FT_IO_ERROR"; a numeric code outside the enum falls through to null.
                get
                {
                    switch (mFTCode)
                    {
                        case FT_STATUS.FT_DEVICE_NOT_FOUND:
                            return "FT_DEVICE_NOT_FOUND";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED:
                            return "FT_DEVICE_NOT_OPENED";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE:
                            return "FT_DEVICE_NOT_OPENED_FOR_ERASE";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                            return "FT_DEVICE_NOT_OPENED_FOR_WRITE";
                        case FT_STATUS.FT_EEPROM_ERASE_FAILED:
                            return "FT_EEPROM_ERASE_FAILED";
                        case FT_STATUS.FT_EEPROM_NOT_PRESENT:
                            return "FT_EEPROM_NOT_PRESENT";
                        case FT_STATUS.FT_EEPROM_NOT_PROGRAMMED:
                            return "FT_EEPROM_NOT_PROGRAMMED";
                        case FT_STATUS.FT_EEPROM_READ_FAILED:
                            return "FT_EEPROM_READ_FAILED";
                        case FT_STATUS.FT_EEPROM_WRITE_FAILED:
                            return "FT_EEPROM_WRITE_FAILED";
                        case FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                            return "FT_FAILED_TO_WRITE_DEVICE";
                        case FT_STATUS.FT_INSUFFICIENT_RESOURCES:
                            return "FT_INSUFFICIENT_RESOURCES";
                        case FT_STATUS.FT_INVALID_ARGS:
                            return "FT_INVALID_ARGS";
                        case FT_STATUS.FT_INVALID_BAUD_RATE:
                            return "FT_INVALID_BAUD_RATE";
                        case FT_STATUS.FT_INVALID_HANDLE:
                            return "FT_INVALID_HANDLE";
                        case FT_STATUS.FT_INVALID_PARAMETER:
                            return "FT_INVALID_PARAMETER";
                        case FT_STATUS.FT_IO_ERROR:
                            return "FT_IO_ERROR";
                        case FT_STATUS.FT_OK:
                            return "FT_OK";
                        case FT_STATUS.FT_NOT_SUPPORTED:
                            return "FT_NOT_SUPPORTED";
                        case FT_STATUS.FT_OTHER_ERROR:
                            return "FT_OTHER_ERROR";
                    }
                    return null;
                }
            }

            public EFTDIException()
            {
            }
        }

        // ZENNORIX Methods
        public uint Handle
        {
            get { return mHandle; }
        }

        public bool Connected
        {
            get { return mIsConnected; }
        }

        /// <summary>
        /// Returns true only when FT_OpenEx and all three configuration calls return FT_OK; any
        /// other outcome leaves mIsConnected false.
        /// </summary>
        public bool open(String serial_str)
        {
            lock (mLock)
            {
                // The driver reads a NUL-terminated string, so the terminator is added before
                // encoding: "AB12" becomes 5 characters, and all 5 bytes go into a 6-byte block.
                // Encoding.ASCII turns any non-ASCII character into '?'.
                serial_str += "\0";

                IntPtr serial_ptr = Marshal.AllocHGlobal(serial_str.Length + 1);
                var bytes = Encoding.ASCII.GetBytes(serial_str);
                Marshal.Copy(bytes, 0, serial_ptr, serial_str.Length);
                uint rc_handle = 0;
                // The two flags combine to 0x40000001; FT_OPEN_BY_SERIAL_NUMBER makes the driver
                // read serial_ptr as a serial-number string.
                var result = FT_OpenEx(serial_ptr, FT_OPEN_BY_SERIAL_NUMBER | FT_OPEN_MASK, ref rc_handle);
                // Freed before result is tested, so the block is released on success and failure
                // alike.
                Marshal.FreeHGlobal(serial_ptr);

                if (result == FT_STATUS.FT_OK)
                {
                    try
                    {
                        // Stored before configuration so that close() in the catch block has a
                        // handle to release if a later step fails.
                        mHandle = rc_handle;

                        // Read timeout of 15 ms and write timeout of 50 ms bound how long FT_Read
                        // and FT_Write can block.
                        if ((result = FT_SetTimeouts(mHandle, TIMEOUT_R, TIMEOUT_W)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format("Failed to open port ({0}).", result));
                        if ((result = FT_SetLatencyTimer(mHandle, LATENCY)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format("Failed to open port ({0}).", result));
                        if ((result = FT_SetUSBParameters(mHandle, 0, 0)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format("Failed to open port ({0}).", result));

                        // Discards receive bytes that arrived before the port was configured, so
                        // the first read starts on fresh data.
                        flush();
                    }
                    catch (CommDiscoverException z)
                    {
                        close();
                        throw z;
                    }
                }

                // This test reads result, not mHandle, so a failed FT_OpenEx does not report
                // connected when an earlier handle is still held.
                if (result == FT_STATUS.FT_OK)
                {
                    mIsConnected = true;
                    return true;
                }
                mIsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// mIsConnected is cleared even when FT_Close fails; in that case mHandle keeps its value,
        /// and flush and send still see a handle.
        /// </summary>
        public void close()
        {
            lock (mLock)
            {
                if (mHandle != INVALID_HANDLE)
                {
                    if (FT_Close(mHandle) == FT_STATUS.FT_OK)
                    {
                        mHandle = INVALID_HANDLE;
                    }
                }
                mIsConnected = false;
            }
        }

        /// <summary>
        /// Discards only the receive queue (FT_PURGE_RX), leaving transmit data alone. With no
        /// handle it throws CommClosedException rather than returning quietly.
        /// </summary>
        public void flush()
        {
            if (mHandle != INVALID_HANDLE)
            {
                lock (mLock)
                {
                    try
                    {
                        var status = FT_STATUS.FT_OK;
                        if ((status = FT_Purge(mHandle, FT_PURGE_RX)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format("Communication response exception ({0}).", status));
                    }
                    catch (CommException z)
                    {
                        close();
                        throw z;
                    }
                };
                return;
            }

            throw new CommClosedException();
        }

        /// <summary>
        /// Writes the whole packet in one FT_Write call and treats a short write as failure. After
        /// a CommException here the port is closed, so the caller must open again before sending.
        /// </summary>
        public void send(byte[] a_packet)
        {
            try
            {
                if (mHandle == INVALID_HANDLE)
                    throw new CommClosedException();

                uint txed_length = 0;
                FT_STATUS status;
                lock (mLock)
                {
                    // The packet is copied into the fixed 3000-byte unmanaged buffer under the
                    // lock, so a concurrent send cannot overwrite it before it is written; packets
                    // longer than 3000 bytes must not be sent. A null packet throws here, outside
                    // the CommException handler, so the port stays open.
                    Marshal.Copy(a_packet, 0, mSendBufferPtr, a_packet.Length);
                    if ((status = FT_Write(mHandle, mSendBufferPtr, (uint)a_packet.Length, ref txed_length)) != FT_STATUS.FT_OK)
                        throw new CommException(String.Format("Communication response exception ({0}).", status));
                }

                // Checked after the lock using the local count: a 64-byte packet with txed_length
                // 60 throws, and the message then shows the last status, which is FT_OK.
                if (txed_length != a_packet.Length)
                    throw new CommException(String.Format("Communication response exception ({0}).", status));
            }
            catch (CommException z)
            {
                close();
                throw z;
            }
        }

        /// <summary>
        /// Sets the frame size that later read() calls keep using until changed; aSize must fit the
        /// 3000-byte receive buffer.
        /// </summary>
        public byte[] read(uint aSize)
        {
            mRecvBufferSize = aSize;

            return read();
        }

        /// <summary>
        /// Polls rather than waits: returns null when the port is closed or fewer than
        /// mRecvBufferSize bytes are queued, otherwise reads exactly that many. With size 10, a
        /// queue of 7 gives null and a queue of 12 gives a 10-byte array, leaving 2 for the next
        /// call. Before any read(uint) the size is 0, which yields an empty array.
        /// </summary>
        public byte[] read()
        {
            byte[] payload;
            uint bytesReceived = 0;
            FT_STATUS status;

            if (mHandle == INVALID_HANDLE)
                return null;

            // The queue is measured first so FT_Read runs only when a full frame is waiting,
            // instead of blocking up to the read timeout on a partial one.
            bytesReceived = GetRxQueueLength();
            if (bytesReceived < mRecvBufferSize)
                return null;

            bytesReceived = 0;
            lock (mLock)
                if ((status = FT_Read(mHandle, mRecvBufferPtr, mRecvBufferSize, ref bytesReceived)) != FT_STATUS.FT_OK)
                    throw new CommRutimeErrException();
            // A driver error or a short read throws, but unlike send it does not close the port.
            if (bytesReceived != mRecvBufferSize)
                throw new CommRutimeErrException();
            payload = new byte[bytesReceived];
            // The result is a new managed array, so the unmanaged buffer can be reused by the next
            // read.
            Marshal.Copy(mRecvBufferPtr, payload, 0, (int)bytesReceived);

            return payload;
        }

        /// <summary>
        /// Returns the byte count waiting in the driver's receive queue through FT_GetStatus; a
        /// closed handle or a failed status both give 0, which read treats as too little data
        /// unless the frame size is 0.
        /// </summary>
        private uint GetRxQueueLength()
        {
            uint RxBytes = 0;
            uint TxBytes = 0;
            uint EventDWord = 0;

            if (mHandle == INVALID_HANDLE)
                return 0;

            FT_STATUS status;

            lock (mLock)
                if ((status = FT_GetStatus(mHandle, ref RxBytes, ref TxBytes, ref EventDWord)) != FT_STATUS.FT_OK)
                    return 0;

            return RxBytes;
        }

        /// <summary>
        /// Returns the serial numbers of attached devices whose ID has 0x8960 in its low 16 bits.
        /// The current port is closed first, since the listing runs under the same lock. If
        /// FT_CreateDeviceInfoList fails, the result is an empty array.
        /// </summary>
        public string[] GetPorts()
        {
            String[] ports = new String[0];
            FT_STATUS status;
            int portCount = 0;
            uint lpdw_flags;
            uint lpdw_type;
            uint lpdw_id;
            uint lpdw_locid;
            IntPtr sn_ptr, desc_ptr;
            uint ftHandle;
            uint lpdw_numdevs = 0;
            uint dw_index;

            close();

            lock (mLock)
            {
                if ((status = FT_CreateDeviceInfoList(ref lpdw_numdevs)) == FT_STATUS.FT_OK)
                {
                    // Sized for every device, then trimmed by Array.Resize to portCount: 3 devices
                    // with 1 match give a one-element array.
                    ports = new String[(int)lpdw_numdevs];

                    dw_index = 0;
                    portCount = 0;
                    while (dw_index < lpdw_numdevs)
                    {
                        // Fresh 64-byte blocks per device for the driver to write the serial and
                        // description into; both are freed before the status check, so a failing
                        // index does not leave them allocated.
                        desc_ptr = Marshal.AllocHGlobal(64);
                        sn_ptr = Marshal.AllocHGlobal(64);
                        lpdw_id = 0;
                        lpdw_type = 0;
                        lpdw_flags = 0;
                        lpdw_locid = 0;
                        ftHandle = 0;

                        status = FT_GetDeviceInfoDetail(dw_index, ref lpdw_flags, ref lpdw_type, ref lpdw_id, ref lpdw_locid, sn_ptr, desc_ptr, ref ftHandle);
                        if (status == FT_STATUS.FT_OK)
                        {
                            if ((lpdw_id & 0xFFFF) == 0x8960)
                            {
                                // Only the serial is kept; the description is read and discarded.
                                ports[portCount++] = Marshal.PtrToStringAnsi(sn_ptr);
                            }
                        }

                        Marshal.FreeHGlobal(desc_ptr);
                        Marshal.FreeHGlobal(sn_ptr);

                        // A single failing index aborts the whole listing with CommException,
                        // discarding matches already found.
                        if (status != FT_STATUS.FT_OK)
                            throw new CommException("Device listing error.");

                        dw_index = dw_index + 1;
                    }
                }
            };

            Array.Resize(ref ports, portCount);
            return ports;
        }

        /// <summary>
        /// These members do nothing here: timeouts stay at TIMEOUT_R and TIMEOUT_W as set in open,
        /// and no packet checker is stored.
        /// </summary>
        public void set_read_timeout(int a_to_ms)
        {
        }

        public void set_write_timeout(int a_to_ms)
        {
        }

        public void set_pack_checker(IPacketChecker a_checker)
        {
        }

        /// <summary>
        /// Returns null without touching the port.
        /// </summary>
        public byte[] send_and_read(byte[] a_packet)
        {
            return null;
        }

        /// <summary>
        /// Numbered from 0 in a fixed order; the values are compared directly with codes returned
        /// by FTD2XX.dll, so members must not be reordered or inserted.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        };

        // Private Attributes
        private const uint INVALID_HANDLE = 0;
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;
        private const uint FT_OPEN_MASK = 0x40000000;
        private const uint FT_PURGE_RX = 1;
        /// <summary>
        /// Both timeouts are in milliseconds and are applied only in open.
        /// </summary>
        private const uint TIMEOUT_R = 15;
        private const uint TIMEOUT_W = 50;
        private const byte LATENCY = 2;

        /// <summary>
        /// Allocated once per instance; send and read copy through these buffers, which caps each
        /// packet and each frame at 3000 bytes.
        /// </summary>
        private IntPtr mRecvBufferPtr = Marshal.AllocHGlobal(3000);
        private IntPtr mSendBufferPtr = Marshal.AllocHGlobal(3000);
        /// <summary>
        /// Starts at 0, equal to INVALID_HANDLE, so a new instance counts as closed until open
        /// succeeds.
        /// </summary>
        private uint mHandle;
        private uint mRecvBufferSize;
        private bool mIsConnected;
        /// <summary>
        /// Static, so every instance locks the same object and calls on different devices wait on
        /// one another.
        /// </summary>
        private static Object mLock = new Object();

        /// <summary>
        /// Each import returns an FT_STATUS that callers compare with FT_OK; handles pass as the
        /// same uint stored in mHandle.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_OpenEx(IntPtr ppName, uint Flags, ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(uint dwIndex, ref uint lpdwFlags, ref uint lpdwType, ref uint lpdwID, ref uint lpdwLocId, IntPtr lpSerialNumber, IntPtr lpDescription, ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetQueueStatus(uint ftHandle, ref uint dwRxBytes);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetTimeouts(uint ftHandle, uint ReadTimeout, uint WriteTimeout);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetLatencyTimer(uint ftHandle, byte ucLatency);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetUSBParameters(uint ftHandle, uint ulInTransferSize, uint ulOutTransferSize);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(ref uint lpdwNumDevs);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Open(UInt32 uiPort, ref UInt32 ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Close(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Read(uint ftHandle, IntPtr lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Write(uint ftHandle, IntPtr lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetFlowControl(uint ftHandle, char usFlowControl, byte uXon, byte uXoff);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetModemStatus(uint ftHandle, ref uint lpdwModemStatus);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Purge(uint ftHandle, uint dwMask);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetStatus(uint ftHandle, ref uint lpdwAmountInRxQueue, ref uint lpdwAmountInTxQueue, ref uint lpdwEventStatus);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetDevice(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDivisor(uint ftHandle, char usDivisor);
    }
}
