/*
 * Turns FTDI device name strings into descriptors, choosing each device's type by name prefix and
 * tagging all of them with the given firmware version.
 */
using ZennoRix.Tools;
using System.Collections.Generic;
using System;

namespace ZennoRix.Devices
{
	/// <summary>
	/// Поиск устройств, подключенных к интерфейсу FTDI
	/// </summary>
	public class DiscoveryFTDI
	{
		static uint ver;

		public static List<DevDescr> Search(string[] devices, uint ver)
		{
			List<DevDescr> found = new List<DevDescr>();
			DevTypes devtype;

			foreach (string dev in devices)
			{
				// An entry that throws, such as a null name, is left out while the rest are still
				// processed.
				try
				{
					if (dev.StartsWith("MCrypt M4xN"))
						devtype = DevTypes.CYDEZO4x;
					else if (dev.StartsWith("MCrypt M3xN"))
						devtype = DevTypes.PLCMLPT;
					else
						devtype = DevTypes.Unknown;

					DiscoveryFTDI.ver = ver;

					FTDIDevDescr desc = new FTDIDevDescr(devtype, new FlashVer(ver), dev, false);
					found.Add(desc);
				}
				catch
				{
				}
			}

			return found;
		}
	}
}
