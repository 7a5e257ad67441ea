using System;
using System.Collections.Generic;

namespace ZennoRix.Devices
{
	public class DiscoveryUDP
	{
		public static List<DevDescr> Search()
		{
			return Search(DevFamily.Undefined);
		}

		public static List<DevDescr> Search(DevFamily a_family)
		{
			return new List<DevDescr>();
		}
	}
}
