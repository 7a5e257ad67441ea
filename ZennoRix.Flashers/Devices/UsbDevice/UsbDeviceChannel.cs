/*
 * Takes vendor id, product id and serial string from a USBDevDescr and opens a CommUSB connection
 * with them, setting a 300 ms write timeout on each Open. Unlike UsbChannel, Write lets anything
 * send throws reach the caller unchanged. Read applies the caller's timeout. It maps null data or
 * CommTimeoutException to ChannelException and other CommException to FlasherException.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;
using Devices.Packets;
using System;
using System.Windows.Forms;
namespace Devices.UsbDevice {
    class UsbDeviceChannel : CommChannel {
        CommUSB usb = null;
        UInt16 vendorId, productId;
        string serial;
        IPacketChecker checker;
        public UsbDeviceChannel(DevDescr descriptor) {
            USBDevDescr usbDescriptor = descriptor as USBDevDescr;
            vendorId = usbDescriptor.VID;
            productId = usbDescriptor.PID;
            serial = usbDescriptor.SerialStr;
            usb = new CommUSB();
            checker = new DevicePacketChecker(descriptor);
        }
        public bool Open() {
            bool opened = usb.open(vendorId, productId, serial);
            usb.set_write_timeout(300);
            return opened;
        }
        public void Close() {
            usb.close();
        }
        public void Write(byte[] data) {
            usb.send(data);
        }
        public byte[] Read(int timeout) {
            usb.set_read_timeout(timeout);
            try {
                byte[] data = usb.read();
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
