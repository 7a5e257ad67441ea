using System;
using System.Collections.Generic;
using LibUsbDotNet;
using ZennoRix.Communication;

namespace ZennoRix.Devices
{
	/// <summary>
	/// Finds the USB devices with a vendor and product id. The serial number is the device id in
	/// hex, its top byte the device type, as on the serial link.
	/// </summary>
	public class DiscoveryUSB
	{
		public static List<DevDescr> Search(ushort a_vid, ushort a_pid, DevFamily a_family)
		{
			List<DevDescr> found = new List<DevDescr>();
			foreach (UsbRegistry reg in CommUSB.search(a_vid, a_pid))
			{
				USBDevDescr device = new USBDevDescr(DevTypes.Unknown, new FlashVer(0), reg.SerialNumber, a_vid, a_pid, false);
				device.Type = (DevTypes)(device.Serial >> 24);
				if (a_family == DevFamily.Undefined || device.Family == a_family)
					found.Add(device);
			}
			return found;
		}
	}
}
