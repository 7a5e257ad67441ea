using System.Collections.Generic;
using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
	/// <summary>The stage of the flash an error is reported for.</summary>
	public enum DevMediaState { Discovery }

	public enum Error { DEVICE_NOT_FOUND, NOT_IN_BOOTLOADER }

	/// <summary>The flashers' error texts.</summary>
	public class FlashRC
	{
		private static readonly FlashRC instance = new FlashRC();
		private readonly Dictionary<Error, string> texts = new Dictionary<Error, string>
		{
			{ Error.DEVICE_NOT_FOUND, "No device in bootloader mode was found." },
			{ Error.NOT_IN_BOOTLOADER, "The device {0} did not enter bootloader mode." },
		};

		public static FlashRC Get()
		{
			return instance;
		}

		public string this[Error error]
		{
			get { return texts[error]; }
		}
	}

	public static class BaseFlasher
	{
		/// <summary>The error for a device that was found but not ready at the given stage; null without a device.</summary>
		public static string GetFormatedFlashError(DevMediaState state, DevDescr device)
		{
			if (device == null)
				return null;
			return string.Format(FlashRC.Get()[Error.NOT_IN_BOOTLOADER], device);
		}
	}
}
