/*
 * Wraps a CommUSB link as a device medium. Connect opens the device by fixed VID and PID plus the
 * caller's serial string, sets read and write timeouts of 300, and remembers the descriptor.
 * Reads, writes and closing turn a CommException into an EUSBException with a matching case, while
 * a read timeout just returns null. Connected reports the descriptor only while the link says it
 * is open.
 */
using System;
using ZennoRix.Communication;

namespace ZennoRix.Devices
{
    public class DevMediaUSB : IDevMedia, IDisposable
    {
        private CommUSB devUSB;
        private DevDescr dev;

        public DevDescr Connected
        {
            // Returns null whenever devUSB reports no connection, whatever dev still holds.
            get { return (devUSB.connected) ? dev : null; }
        }


        public void Dispose()
        {
            Disconnect();
        }


        //
        // USB device VID, PID (Reserved), serial number
        // 
        public DevDescr Connect (DevDescr aDevice)
        {
            // Cleared first, so a failed or rejected attempt leaves no stale descriptor behind.
            dev = null;

            if (aDevice == null)
                throw new EMediaException (EMediaException.ExCases.NoDevSelected);

            // A descriptor without a serial string counts as no selection, because the serial
            // picks the device to open.
            if (aDevice.SerialStr == null)
                throw new EMediaException (EMediaException.ExCases.NoDevSelected);

            try
            {
                if (devUSB.open(0x0403, 0x8961, aDevice.SerialStr))
                {
                    devUSB.set_read_timeout(300);
                    devUSB.set_write_timeout(300);

                    dev = aDevice;
                    return dev;
                }
            }
            catch (CommException ex)
            {
                throw new EUSBException (EMediaException.ExCases.Open, ex.Message);
            }

            // Reached when open returns false without throwing; the caller then gets null instead
            // of an exception.
            return null;
        }


        public void Disconnect()
        {
            try
            {
                devUSB.close();
            }
            catch (CommException ex)
            {
                throw new EUSBException(EMediaException.ExCases.Closing, ex.Message);
            }
        }


        //
        // errors are not expectably detected, can only timeout
        //
        public byte[] ReadData(uint aSize)
        {
            try
            {
                // aSize is not used; the result is whatever one read call on the link returns.
                return devUSB.read();
            }
            catch (CommTimeoutException)
            {
                // A timeout yields null, the same as no data.
                return null;
            }
            catch (CommException ex)
            {
                throw new EUSBException(EMediaException.ExCases.Read, ex.Message);
            }
            catch (Exception ex)
            {
                // Any non-comm exception is a read failure too.
                throw new EUSBException(EMediaException.ExCases.Read, ex.Message);
            }
        }


        public void SendPacket(byte[] aBytes)
        {
            try
            {
                devUSB.send (aBytes);
            }
            catch (CommException ex)
            {
                throw new EUSBException(EMediaException.ExCases.Write, ex.Message);
            }
        }


        public void Flush()
        {
            devUSB.flush ();
        }


        public DevMediaUSB()
        {
            devUSB = new CommUSB ();
        }
    }
}
