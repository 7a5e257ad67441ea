// Stand-in for the LibUsbDotNet library (not served by a package registry here): only the members
// that CommUSB and DiscoveryUSB call, doing the work through the system's libusb-1.0.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoError = -1, Timeout = -7, Error = -99 }
    public enum ReadEndpointID : byte { Ep01 = 0x81, Ep02 = 0x82 }
    public enum WriteEndpointID : byte { Ep01 = 0x01, Ep02 = 0x02 }

    /// <summary>Selects devices by vendor id, product id and, when given, serial number.</summary>
    public class UsbDeviceFinder
    {
        public int Vid, Pid;
        public string SerialNumber;

        public UsbDeviceFinder(int vid, int pid, string serialNumber = null)
        {
            Vid = vid;
            Pid = pid;
            SerialNumber = serialNumber;
        }

        public bool Check(UsbRegistry reg)
        {
            return reg.Vid == Vid && reg.Pid == Pid && (SerialNumber == null || SerialNumber == reg.SerialNumber);
        }
    }
}

namespace LibUsbDotNet
{
    internal static class Native
    {
        /// <summary>
        /// Binds only to the Linux shared object of libusb-1.0, while the library itself picks a
        /// USB backend for the platform it runs on, such as WinUSB on Windows.
        /// </summary>
        const string Lib = "libusb-1.0.so.0";
        [DllImport(Lib)] public static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] public static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)] public static extern void libusb_free_device_list(IntPtr list, int unref);
        [DllImport(Lib)] public static extern IntPtr libusb_ref_device(IntPtr dev);
        [DllImport(Lib)] public static extern int libusb_get_device_descriptor(IntPtr dev, byte[] desc);
        [DllImport(Lib)] public static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Lib)] public static extern int libusb_set_configuration(IntPtr handle, int config);
        [DllImport(Lib)] public static extern int libusb_claim_interface(IntPtr handle, int iface);
        [DllImport(Lib)] public static extern int libusb_release_interface(IntPtr handle, int iface);
        [DllImport(Lib)] public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);

        private static IntPtr context;
        public static IntPtr Context
        {
            get
            {
                if (context == IntPtr.Zero && libusb_init(out context) != 0) context = IntPtr.Zero;
                return context;
            }
        }
    }

    /// <summary>One attached device as listed by libusb.</summary>
    public class UsbRegistry
    {
        internal IntPtr Device;
        public int Vid { get; internal set; }
        public int Pid { get; internal set; }
        public string SerialNumber { get; internal set; }

        public UsbDevice Open()
        {
            IntPtr handle;
            if (Native.libusb_open(Device, out handle) != 0) return null;
            return new UsbDevice(handle);
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            UsbRegDeviceList found = new UsbRegDeviceList();
            found.AddRange(base.FindAll(finder.Check));
            return found;
        }
    }

    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int iface);
        bool ReleaseInterface(int iface);
    }

    public class UsbDevice : IUsbDevice
    {
        private IntPtr handle;

        internal UsbDevice(IntPtr a_handle)
        {
            handle = a_handle;
        }

        public bool IsOpen
        {
            get { return handle != IntPtr.Zero; }
        }

        /// <summary>All attached devices; empty when libusb has no USB bus to list.</summary>
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList all = new UsbRegDeviceList();
                IntPtr list;
                if (Native.Context == IntPtr.Zero) return all;
                long count = (long)Native.libusb_get_device_list(Native.Context, out list);
                for (int n = 0; n < count; n++)
                {
                    IntPtr dev = Marshal.ReadIntPtr(list, n * IntPtr.Size);
                    byte[] desc = new byte[18];
                    if (Native.libusb_get_device_descriptor(dev, desc) != 0) continue;
                    UsbRegistry reg = new UsbRegistry();
                    reg.Device = Native.libusb_ref_device(dev);
                    reg.Vid = desc[8] | (desc[9] << 8);
                    reg.Pid = desc[10] | (desc[11] << 8);
                    IntPtr h;
                    if (desc[16] != 0 && Native.libusb_open(dev, out h) == 0)
                    {
                        byte[] sn = new byte[256];
                        int len = Native.libusb_get_string_descriptor_ascii(h, desc[16], sn, sn.Length);
                        if (len > 0) reg.SerialNumber = Encoding.ASCII.GetString(sn, 0, len);
                        Native.libusb_close(h);
                    }
                    all.Add(reg);
                }
                if (count > 0) Native.libusb_free_device_list(list, 1);
                return all;
            }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            foreach (UsbRegistry reg in AllDevices.FindAll(finder))
            {
                UsbDevice dev = reg.Open();
                if (dev != null) return dev;
            }
            return null;
        }

        public bool Close()
        {
            if (handle != IntPtr.Zero) Native.libusb_close(handle);
            handle = IntPtr.Zero;
            return true;
        }

        public bool SetConfiguration(byte config)
        {
            return Native.libusb_set_configuration(handle, config) == 0;
        }

        public bool ClaimInterface(int iface)
        {
            return Native.libusb_claim_interface(handle, iface) == 0;
        }

        public bool ReleaseInterface(int iface)
        {
            return Native.libusb_release_interface(handle, iface) == 0;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id)
        {
            return new UsbEndpointReader(this, (byte)id);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id)
        {
            return new UsbEndpointWriter(this, (byte)id);
        }

        internal ErrorCode Transfer(byte endpoint, byte[] buffer, int length, int timeout, out int transferred)
        {
            int rc = Native.libusb_bulk_transfer(handle, endpoint, buffer, length, out transferred, (uint)Math.Max(timeout, 0));
            // Every libusb failure other than a timeout comes back as IoError here, whereas the
            // library reports distinct error codes.
            return rc == 0 ? ErrorCode.None : rc == -7 ? ErrorCode.Timeout : ErrorCode.IoError;
        }
    }

    /// <summary>One bulk endpoint of an open device.</summary>
    public abstract class UsbEndpointBase
    {
        protected readonly UsbDevice device;
        protected readonly byte endpoint;

        internal UsbEndpointBase(UsbDevice a_device, byte a_endpoint)
        {
            device = a_device;
            endpoint = a_endpoint;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice a_device, byte a_endpoint) : base(a_device, a_endpoint) { }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return device.Transfer(endpoint, buffer, buffer.Length, timeout, out transferLength);
        }

        /// <summary>Reads and drops whatever the device has queued.</summary>
        public void ReadFlush()
        {
            byte[] buffer = new byte[1000];
            int len;
            while (Read(buffer, 1, out len) == ErrorCode.None && len > 0) { }
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice a_device, byte a_endpoint) : base(a_device, a_endpoint) { }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return device.Transfer(endpoint, buffer, buffer.Length, timeout, out transferLength);
        }
    }
}
