/*
 * Wraps a CommUSB connection found by vendor id, product id and serial string, and sets a 300 ms
 * write timeout on each Open. Send errors and other comm errors surface as FlasherException, while
 * read timeouts and null reads become ChannelException.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;
using System;
using ResourceStrings;
using System.Windows.Forms;
namespace Devices.Usb {
    class UsbChannel : CommChannel {
        CommUSB usb = null;
        UInt16 vendorId, productId;
        string serial;
        public UsbChannel(UInt16 vid, UInt16 pid, string serialStr) {
            usb = new CommUSB();
            vendorId = vid;
            productId = pid;
            serial = serialStr;
        }
        public bool Open() {
            bool opened = usb.open(vendorId, productId, serial);
            // The write timeout is set whether or not open succeeded, and open's result is what
            // gets returned.
            usb.set_write_timeout(300);
            return opened;
        }
        public void Close() {
            usb.close();
        }
        public void Write(byte[] data) {
            try {
                usb.send(data);
            }
            catch (CommException) {
                throw new FlasherException(Converter.GetResource(1846));
            }
        }
        public byte[] Read(int timeout) {
            usb.set_read_timeout(timeout);
            try {
                byte[] data = usb.read();
                // A null read is handled the same way as a timeout.
                if (data != null) return data;
                throw new ChannelException();
            }
            catch (CommTimeoutException) {
                throw new ChannelException();
            }
            catch (CommException ex) {
                // The exception's ToString text becomes the FlasherException message.
                throw new FlasherException(ex + "");
            }
        }
    }
}
