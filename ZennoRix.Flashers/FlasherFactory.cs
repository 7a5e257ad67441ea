/*
 * Creates flashers by polling discovery on the device's media until the device shows up in
 * bootloader mode, then choosing a channel and transport from the protocol version in the top byte
 * of VerInt. WaitForBootloader sends each poll to one discovery helper per media type, and each
 * helper matches enumerated descriptors against the requested one. For FTDI media, CreateFlasher
 * tries the FTDI-specific path first; if that returns null, the general path runs and waits for
 * the bootloader a second time.
 */
namespace ZennoRix.Flashers
{
	using System;
	using System.Linq;
	using System.Threading;
	using ZennoRix.Devices;
	using ZennoRix.Communication;

	using global::Devices.Usb;
	using global::Devices.Serial;
	using global::Devices.UsbDevice;
	using global::DeviceFlashing.Transfer;
	using global::DeviceFlashing.Descriptors;
	using global::Firmware.Flashing;
	using global::FtdiDriver;
	using global::FlashProtocol;

	public class FlasherFactory : IFlasherFactory
	{
		///<summary>Device enumeration for UDP devices.</summary>
		private DevDescr Discovery_UDP(DevDescr a_device)
		{
			// Returns the first search result equal to the requested descriptor, or null if none
			// matches.
			foreach(DevDescr t_device in DiscoveryUDP.Search())
			{
				if(t_device.Equals(a_device))
					return t_device;
			}
			return null;
		}

		///<summary>Device enumeration for USB devices.</summary>
		private DevDescr Discovery_USB(USBDevDescr a_device)
		{
			if(a_device == null)
				return null;

			// A null descriptor gives null here instead of an exception; the search is narrowed by
			// VID, PID and family.
			foreach(DevDescr t_device in DiscoveryUSB.Search(a_device.VID, a_device.PID, a_device.Family))
			{
				if(t_device.Equals(a_device))
					return t_device;
			}
			return null;
		}

		///<summary>Device enumeration for UART devices.</summary>
		private static DevDescr Discovery_UART(object a_device)
		{
			UARTDevDescr uart_device = (UARTDevDescr)a_device;

			// CDPLog devices are found over USB with fixed IDs and the two-argument Equals
			// overload; SingleOrDefault throws if more than one device matches.
			if(uart_device.Family == DevFamily.CDPLog)
				return DiscoveryUSB.Search(0x403, 0x8961, uart_device.Family).SingleOrDefault(device => device.Equals(uart_device, true));

			return DiscoveryUART.Search(uart_device.Family, uart_device.PortName);
		}

 		///<summary>Device enumeration for FTDI devices.</summary>
		private DevDescr Discovery_FTDI(FTDIDevDescr a_device)
		{
			if(a_device == null)
				return null;

			// Enumerates all FTDI ports, then filters by the requested VerInt before matching.
			foreach(DevDescr t_device in DiscoveryFTDI.Search(new CommFTDI().GetPorts(), a_device.VerInt))
			{
				if(t_device.Equals(a_device))
					return t_device;
			}
			return null;
		}

		/// <summary>Wait for the device listed on one of the communication interfaces.</summary>
		public DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media)
		{
			DevDescr device = null;
			// A 20,000 ms deadline with a 500 ms sleep per pass gives about 40 discovery attempts.
			DateTime start = DateTime.Now, end = start.AddMilliseconds(20000), now = DateTime.Now;

			while(now.Ticks < end.Ticks)
			{
				try
				{
					// An unsupported media type returns null at once, without waiting.
					switch(a_flash_media)
					{
					case DevMediaType.UDP:
						device = Discovery_UDP(a_device);
						break;

					case DevMediaType.USB:
						device = Discovery_USB(a_device as USBDevDescr);
						break;

					case DevMediaType.UART:
						device = Discovery_UART(a_device as UARTDevDescr);
						break;

					case DevMediaType.FTDI:
						device = Discovery_FTDI(a_device as FTDIDevDescr);
						break;

					default:
						return null;
					}

					if(device != null)
					{
						// An FTDI device counts as being in bootloader mode once FtdiDevice
						// initializes with its serial; the caller's descriptor, not the enumerated
						// one, is then marked and returned.
						if(device.MediaType == DevMediaType.FTDI)
						{
							FtdiDevice ftdi = new FtdiDevice();
							ftdi.SetSerial(device.SerialStr);
							if(ftdi.Initialize())
							{
								((FTDIDevDescr)a_device).BLMode = true;
								return a_device;
							}
						}
						else if(device.BLMode)
							return device;
					}
				}
				catch(FlasherException) {}
	
				// A FlasherException in one attempt is swallowed by the catch above, so polling
				// goes on until the deadline.
				Thread.Sleep(500);

				now = DateTime.Now;
			};

			// The error text is built from the last discovery result, which may be null, with
			// device-not-found as the fallback.
			string s = BaseFlasher.GetFormatedFlashError(DevMediaState.Discovery, device);
			if(s == null)
				s = FlashRC.Get()[Error.DEVICE_NOT_FOUND];

			throw new FlasherException(s);
		}

		/// <summary>Returns IFlasher object for the device with the given DevDescr object.</summary>
		public IFlasher CreateFlasher(DevDescr a_device)
		{
			uint protocol_ver;
			DevMediaType flash_media;
			DevDescr device;
			CommChannel flash_channel;
			DeviceTransport flash_transport;

			if(a_device.MediaType == DevMediaType.FTDI)
			{
				DeviceFlasher probe = CreateFtdiFlasher(a_device);
				if(probe != null)
					return probe;
			}

			flash_media = a_device.MediaType;
			device = WaitForBootloader(a_device, flash_media);

			// Example: VerInt 0x03010200 shifted right by 24 gives 3, which selects
			// FlashPacketBuilder.
			protocol_ver = device.VerInt >> 24;

			// Any version other than 2 or 3 gives null instead of a flasher.
			switch(protocol_ver)
			{
			case 2:
				flash_transport = new FlashDeviceProtocol();

				// Version 2 handles only UDP and USB; any other media is cast to USBDevDescr.
				if(flash_media == DevMediaType.UDP)
					flash_channel = new UdpTransport.UdpChannel(((IPDevDescr)device).Address);
				else
					flash_channel = new UsbChannel(((USBDevDescr)device).VID, ((USBDevDescr)device).PID, device.SerialStr);
				break;

			case 3:
				flash_transport = new FlashPacketBuilder();

				// FTDI and USB media both fall through to UsbDeviceChannel.
				switch(flash_media)
				{
				case DevMediaType.UDP:
					flash_channel = new UdpBroadcast.UdpBroadcastChannel(device);
					break;

				case DevMediaType.UART:
					flash_channel = new SerialDeviceChannel(device);
					break;

				default:
					flash_channel = new UsbDeviceChannel(device);
					break;
				}
				break;

			default:
				return null;
			}

			return new DeviceFlasher(device, flash_channel, flash_transport);
		}

		/// <summary>Returns the flasher for FTDI connected devices or null if the device type is not handled here.</summary>
		private DeviceFlasher CreateFtdiFlasher(DevDescr a_device)
		{
			DevMediaType flash_media = a_device.MediaType;
			DevDescr device = WaitForBootloader(a_device, flash_media);

			// This type check runs only after the bootloader wait, so other FTDI device types have
			// already been waited for once.
			if(a_device.Type != DevTypes.PMRouter && a_device.Type != DevTypes.STM32)
				return null;

			// PMRouter and STM32 use FtdiDevice hardware with a null protocol in place of a
			// channel and transport.
			NullDeviceProtocol flash_protocol = new NullDeviceProtocol();
			FtdiDevice flash_hw = new FtdiDevice();

			return new DeviceFlasher(device, flash_hw, flash_protocol);
		}
	}
}
