using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	/// <summary>
	/// Finds the controllers on the network. Wire format: the request, broadcast to UDP port 5000
	/// from every wired and wireless IPv4 interface, is the 4-byte magic 0x5344525A; each device
	/// answers to the sender with 16 bytes, all little-endian: the magic, its id (the top byte is its
	/// DevTypes), its firmware version and flags (bit 0: bootloader mode).
	/// </summary>
	public class DiscoveryUDP
	{
		public const ushort PORT = 5000;
		public const uint MAGIC = 0x5344525A;
		private const int WINDOW_MS = 400;

		public static List<DevDescr> Search()
		{
			return Search(DevFamily.Undefined);
		}

		public static List<DevDescr> Search(DevFamily a_family)
		{
			List<DevDescr> found = new List<DevDescr>();
			List<Socket> sockets = new List<Socket>();
			byte[] request = new byte[4];
			Convertor.UInt32ToArray(MAGIC, request, 0);

			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
					&& ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;
				foreach (UnicastIPAddressInformation uip in ni.GetIPProperties().UnicastAddresses)
				{
					if (uip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					try
					{
						s.Bind(new IPEndPoint(uip.Address, 0));
						s.EnableBroadcast = true;
						s.SendTo(request, new IPEndPoint(IPAddress.Broadcast, PORT));
						sockets.Add(s);
					}
					catch (SocketException)
					{
						s.Close();
					}
				}
			}

			DateTime end = DateTime.Now.AddMilliseconds(WINDOW_MS);
			byte[] reply = new byte[64];
			while (sockets.Count > 0 && DateTime.Now < end)
			{
				List<Socket> ready = new List<Socket>(sockets);
				Socket.Select(ready, null, null, Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds) * 1000);
				foreach (Socket s in ready)
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					int len;
					try
					{
						len = s.ReceiveFrom(reply, ref from);
					}
					catch (SocketException)
					{
						continue;
					}
					if (len != 16 || Convertor.ToUInt32(reply, 0) != MAGIC) continue;
					uint id = Convertor.ToUInt32(reply, 4);
					IPDevDescr device = new IPDevDescr(null, ((IPEndPoint)from).Address, ((IPEndPoint)s.LocalEndPoint).Address,
						new FlashVer(Convertor.ToUInt32(reply, 8)), id.ToString("X8"), (reply[12] & 1) != 0);
					device.Type = (DevTypes)(id >> 24);
					if ((a_family == DevFamily.Undefined || device.Family == a_family) && !found.Contains(device))
						found.Add(device);
				}
			}
			foreach (Socket s in sockets)
				s.Close();
			return found;
		}
	}
}
