using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ZennoRix.Devices
{
	/// <summary>Device types as the devices report them in their id byte.</summary>
	public enum DevTypes : byte
	{
		Unknown = 0,
		PLCMLPT2 = 1,
		PLCMLPT = 2,
		PLCME1 = 3,
		CYDEZO4x = 4,
		PLCME1b = 5,
		PLCME3 = 6,
		GC1 = 7,
		PLC230 = 8,
		CYDEZO4_ETH = 9,
		CYDEZO4_ETH_EXT = 10,
		CYDEZO4TITAN_ETH = 11,
		DEV_ARM_DUE_USB = 12,
		PMRouter = 13,
		STM32 = 14,
		// The FTDI-linked controllers under the names the controller code uses.
		CYDEZO23FT = CYDEZO4x,
		CYDEZO3P1 = PLCMLPT,
		UnsupportedDevice = 255
	}

	public enum DevFamily { Undefined, UDP, CDPLog }

	public enum DevMediaType
	{
		UART, UDP, USB, FTDI
	}

	public enum EventType { Insertion, Removal, ConfigurationChanged }

	public enum RequestError { Ok, Busy, ReadWrite, ExceptionThrown }

	public enum BinaryCommand : byte { PingReq = 1, ReadDevType = 2, ReadSerialNumber = 3, SwitchToBootReq = 4 }

	/// <summary>
	/// Firmware version: the major (protocol) number in the top byte, the minor in the next, the
	/// build in the low 16 bits; written "major.minor.build".
	/// </summary>
	public class FlashVer
	{
		public uint VerInt { get; private set; }

		public FlashVer(uint a_ver)
		{
			VerInt = a_ver;
		}

		public FlashVer(string a_ver)
		{
			VerInt = Find(a_ver).VerInt;
		}

		public string VerStr
		{
			get { return string.Format("{0}.{1}.{2}", VerInt >> 24, (VerInt >> 16) & 255, VerInt & 65535); }
		}

		/// <summary>The first "major.minor.build" in the text, or version 0.</summary>
		public static FlashVer Find(string a_text)
		{
			Match m = Regex.Match(a_text ?? "", @"(\d+)\.(\d+)\.(\d+)");
			if (!m.Success)
				return new FlashVer(0);
			return new FlashVer((uint.Parse(m.Groups[1].Value) << 24) | ((uint.Parse(m.Groups[2].Value) & 255) << 16)
				| (uint.Parse(m.Groups[3].Value) & 65535));
		}

		public override string ToString()
		{
			return VerStr;
		}
	}

	/// <summary>A device found on one of the links.</summary>
	public class DevDescr
	{
		public DevTypes Type { get; internal set; }
		public DevMediaType MediaType { get; private set; }
		public FlashVer Version { get; internal set; }
		public string SerialStr { get; private set; }
		public uint Serial { get; private set; }
		public bool BLMode { get; set; }
		public string Name { get; protected set; }

		public DevDescr(DevTypes a_type, DevMediaType a_media, FlashVer a_version, string a_serial, bool a_blMode)
		{
			uint serial;
			Type = a_type;
			MediaType = a_media;
			Version = a_version ?? new FlashVer(0);
			SerialStr = a_serial;
			uint.TryParse(a_serial, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out serial);
			Serial = serial;
			BLMode = a_blMode;
		}

		protected DevDescr(DevTypes a_type, DevMediaType a_media, FlashVer a_version, uint a_serial, bool a_blMode)
			: this(a_type, a_media, a_version, a_serial.ToString("X8"), a_blMode)
		{
		}

		public uint VerInt
		{
			get { return Version.VerInt; }
		}

		public DevFamily Family
		{
			get
			{
				switch (Type)
				{
					case DevTypes.CYDEZO4_ETH:
					case DevTypes.CYDEZO4_ETH_EXT:
					case DevTypes.CYDEZO4TITAN_ETH:
					case DevTypes.PLCME3:
					case DevTypes.PLC230:
						return DevFamily.UDP;
					case DevTypes.DEV_ARM_DUE_USB:
						return DevFamily.CDPLog;
					default:
						return DevFamily.Undefined;
				}
			}
		}

		/// <summary>
		/// The same device: same type (a side whose type is Unknown, as FTDI discovery gives for most
		/// names, matches any) and serial (the name where there is no serial), and the same link
		/// unless a_anyMedia.
		/// </summary>
		public bool Equals(DevDescr a_other, bool a_anyMedia)
		{
			return a_other != null && (a_other.Type == Type || a_other.Type == DevTypes.Unknown || Type == DevTypes.Unknown)
				&& (a_anyMedia || a_other.MediaType == MediaType)
				&& a_other.SerialStr == SerialStr && (SerialStr != null || a_other.Name == Name);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DevDescr, false);
		}

		public override int GetHashCode()
		{
			return (SerialStr ?? Name ?? "").GetHashCode();
		}

		public override string ToString()
		{
			return Name ?? string.Format("{0} {1} {2} v{3}{4}", Type, MediaType, SerialStr, Version, BLMode ? " (bootloader)" : "");
		}
	}

	/// <summary>
	/// A device on a serial port. One that answered the binary search sequence (the frames of the
	/// version 3 bootloader, at 57600 baud) is in bootloader mode.
	/// </summary>
	public class UARTDevDescr : DevDescr
	{
		public string PortName { get; private set; }
		public bool IsBinary { get; private set; }
		public bool BinarySearch { get; private set; }

		public UARTDevDescr(DevTypes a_type, DevMediaType a_media, FlashVer a_version, uint a_id, bool a_isBinary, string a_port, bool a_binarySearch)
			: base(a_type, a_media, a_version, a_id, a_isBinary)
		{
			PortName = a_port;
			IsBinary = a_isBinary;
			BinarySearch = a_binarySearch;
		}
	}

	public class FTDIDevDescr : DevDescr
	{
		public FTDIDevDescr(DevTypes a_type, FlashVer a_version, string a_serial, bool a_blMode)
			: base(a_type, DevMediaType.FTDI, a_version, a_serial, a_blMode)
		{
		}
	}

	public class USBDevDescr : DevDescr
	{
		public ushort VID { get; private set; }
		public ushort PID { get; private set; }

		public USBDevDescr(DevTypes a_type, FlashVer a_version, string a_serial, ushort a_vid, ushort a_pid, bool a_blMode)
			: base(a_type, DevMediaType.USB, a_version, a_serial, a_blMode)
		{
			VID = a_vid;
			PID = a_pid;
		}
	}

	/// <summary>A device on the network: its address and the local interface it answered on.</summary>
	public class IPDevDescr : DevDescr, IComparable
	{
		public IPAddress Address { get; private set; }
		public IPAddress Interface { get; private set; }

		public IPDevDescr(string a_name, IPAddress a_address, IPAddress a_interface, FlashVer a_version, string a_serial, bool a_blMode)
			: base(DevTypes.Unknown, DevMediaType.UDP, a_version, a_serial, a_blMode)
		{
			Name = a_name;
			Address = a_address;
			Interface = a_interface;
		}

		public int CompareTo(object obj)
		{
			IPDevDescr other = obj as IPDevDescr;
			return other == null ? 1 : string.CompareOrdinal(Name + Address, other.Name + other.Address);
		}
	}
}
