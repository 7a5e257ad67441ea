/*
 * Wraps the FTD2XX native driver as a byte and text channel to one device chosen by serial number.
 * A serial is set directly or looked up from a description-and-serial key, then OpenDevice opens
 * by that serial and sets timeouts. The read, write, purge and queue methods share the single
 * stored native handle, which is null whenever no device is open. Text goes out as one byte per
 * char, and ReadLine builds lines one received byte at a time. Initialize runs an open, probe and
 * close cycle and reports whether the reply starts with an expected prefix.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ZennoRix.Flashers;
using ResourceStrings;

namespace FtdiDriver {

	internal class FtdiDevice : CommChannel {

		/// <summary>
		/// Holds the native handle as a raw pointer; null marks the closed state that HasHandle,
		/// IsOpen and the I/O guards test.
		/// </summary>
		private struct DeviceHandle {
			public unsafe void* Pointer;
		}

		private DeviceHandle handle;
		/// <summary>
		/// Parallel to deviceSerials by index: FindSerial reads both as object arrays of strings at
		/// the same position.
		/// </summary>
		private object deviceDescriptions;
		private object deviceSerials;
		/// <summary>
		/// OpenDevice reads this serial's Length, so it must be set before any open.
		/// </summary>
		private string serialNumber;

		[DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices")]
		private static extern unsafe uint FT_ListDevices(uint pvArg1, void* pvArg2, uint dwFlags);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices")]
		private static extern unsafe uint FT_ListDevices(void* pvArg1, void* pvArg2, uint dwFlags);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_Open")]
		private static extern unsafe uint FT_Open(int iDevice, void** ftHandle);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_OpenEx")]
		private static extern unsafe uint FT_OpenEx(void* pArg1, uint Flags, void** ftHandle);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_Close")]
		private static extern unsafe uint FT_Close(void* ftHandle);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_Read")]
		private static extern unsafe uint FT_Read(void* ftHandle, void* lpBuffer, uint dwBytesToRead, uint* lpdwBytesReturned);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_Write")]
		private static extern unsafe uint FT_Write(void* ftHandle, void* lpBuffer, uint dwBytesToWrite, uint* lpdwBytesWritten);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_GetQueueStatus")]
		private static extern unsafe uint FT_GetQueueStatus(void* ftHandle, uint* dwRxBytes);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_SetTimeouts")]
		private static extern unsafe uint FT_SetTimeouts(void* ftHandle, uint ReadTimeout, uint WriteTimeout);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_SetBaudRate")]
		private static extern unsafe uint FT_SetBaudRate(void* ftHandle, uint dwBaudRate);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_Purge")]
		private static extern unsafe uint FT_Purge(void* ftHandle, uint dwMask);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_SetLatencyTimer")]
		private static extern unsafe uint FT_SetLatencyTimer(void* ftHandle, byte ucLatency);
		[DllImport("FTD2XX.dll", EntryPoint = "FT_SetUSBParameters")]
		private static extern unsafe uint FT_SetUSBParameters(void* ftHandle, uint ulInTransferSize, uint ulOutTransferSize);

		/// <summary>
		/// Runs LoadLibrary once, before the first instance is created or any static member is
		/// used.
		/// </summary>
		static FtdiDevice() {
			Host.Bootstrapper.LoadLibrary();
		}

		public unsafe FtdiDevice() {
			handle.Pointer = null;
		}

		public void SetSerialByKey(string key) {
			serialNumber = FindSerial(key);
		}

		public void SetSerial(string serial) {
			serialNumber = serial;
		}

		/// <summary>
		/// Swallows any exception from CloseDevice; after a failed FT_Close the handle stays set.
		/// </summary>
		public void TryClose() {
			try {
				CloseDevice();
			} catch {
			}
		}

		/// <summary>
		/// Builds a key in the same form that FindSerial compares against; both separators come
		/// from resource strings.
		/// </summary>
		private string FormatEntry(string description, string serial) {
			return description + GetString(1224) + serial + GetString(1232);
		}

		/// <summary>
		/// Scans the paired arrays in order and returns the serial of the first entry whose
		/// formatted key equals key, or the text of resource 1236 when none matches.
		/// </summary>
		private string FindSerial(string key) {
			for (int i = 0; i < ((Array)deviceDescriptions).Length; i++) {
				string description = (string)((object[])deviceDescriptions)[i];
				string serial = (string)((object[])deviceSerials)[i];
				if (FormatEntry(description, serial) == key) {
					return (string)((object[])deviceSerials)[i];
				}
			}
			return GetString(1236);
		}

		public bool IsOpen() {
			return HasHandle();
		}

		/// <summary>
		/// Any handle that is already open is closed first, so each call makes a fresh open.
		/// </summary>
		public unsafe bool OpenDevice() {
			if (IsOpen()) {
				CloseDevice();
			}
			string serial = serialNumber;
			int length = serial.Length;
			// The buffer is at least 64 bytes and always one longer than the serial, leaving room
			// for the terminating zero; for example, an 8-char serial gets 64 bytes with the zero
			// at index 8.
			IntPtr buffer = Marshal.AllocHGlobal(Math.Max(64, length + 1));
			byte* name = (byte*)buffer.ToPointer();
			char[] chars = serial.ToCharArray();
			for (int i = 0; i < length; i++) {
				name[i] = (byte)chars[i];
			}
			name[length] = 0;
			void* opened = null;
			// The handle is stored only on a zero status; any other status leaves it null, and the
			// method returns false instead of throwing.
			if (FT_OpenEx(name, 0x40000001u, &opened) == 0u) {
				handle.Pointer = opened;
				// Read timeout 500 ms, write timeout 50 ms; a failure here frees the name and closes
				// the device before it throws.
				if (FT_SetTimeouts(handle.Pointer, 500u, 50u) != 0u) {
					Marshal.FreeHGlobal(buffer);
					CloseDevice();
					throw new EFTDIException(GetString(1238));
				}
			}
			bool result = handle.Pointer != null;
			Marshal.FreeHGlobal(buffer);
			return result;
		}

		/// <summary>
		/// A failed FT_Close throws before the pointer is cleared, so IsOpen still reports true
		/// afterwards.
		/// </summary>
		public unsafe void CloseDevice() {
			if (handle.Pointer != null) {
				if (FT_Close(handle.Pointer) != 0u) {
					throw new EFTDIException(GetString(1290));
				}
				handle.Pointer = null;
			}
		}

		/// <summary>
		/// Only the read timeout is chosen by the caller; the write timeout stays at 50 ms, as in
		/// OpenDevice.
		/// </summary>
		public unsafe void SetTimeouts(int readTimeout) {
			if (handle.Pointer == null) {
				throw new EFTDIException(GetString(1334));
			}
			if (FT_SetTimeouts(handle.Pointer, (uint)readTimeout, 50u) != 0u) {
				throw new EFTDIException(GetString(1238));
			}
		}

		/// <summary>
		/// Returns, through an out pointer, the number of received bytes the driver holds; a
		/// nonzero status throws.
		/// </summary>
		public unsafe uint GetQueueStatus() {
			uint count = 0u;
			if (FT_GetQueueStatus(handle.Pointer, &count) != 0u) {
				throw new EFTDIException(GetString(1388));
			}
			return count;
		}

		public unsafe bool HasHandle() {
			return handle.Pointer != null;
		}

		/// <summary>
		/// Does nothing while closed, so it can be called without checking IsOpen.
		/// </summary>
		public unsafe void PurgeBuffers() {
			if (IsOpen() && FT_Purge(handle.Pointer, 1u) != 0u) {
				throw new EFTDIException(GetString(1432));
			}
		}

		/// <summary>
		/// Collects chars up to the first CR or LF, which is consumed and dropped; after a CRLF the
		/// LF is still waiting for the next read. A timeout surfaces as an exception from ReadByte
		/// rather than a false result.
		/// </summary>
		public bool ReadLine(out string text) {
			text = "";
			char c = ReadChar();
			while (c != '\n' && c != '\r') {
				text = text + c.ToString();
				c = ReadChar();
			}
			return true;
		}

		/// <summary>
		/// A driver error and a timeout with zero bytes both throw, each with its own message.
		/// </summary>
		public unsafe byte ReadByte() {
			if (handle.Pointer == null) {
				throw new EFTDIException(GetString(1492));
			}
			byte value = 0;
			uint read = 0u;
			if (FT_Read(handle.Pointer, &value, 1u, &read) != 0u) {
				throw new EFTDIException(GetString(1548));
			}
			if (read == 0u) {
				throw new EFTDIException(GetString(1572));
			}
			return value;
		}

		public char ReadChar() {
			return (char)ReadByte();
		}

		private string ReadResponse() {
			string line;
			if (!ReadLine(out line)) {
				throw new FlasherException(GetString(1608));
			}
			return StripLineEnds(line);
		}

		/// <summary>
		/// Removes two resource-defined sequences by replacing each with the text of resource 1236.
		/// </summary>
		private string StripLineEnds(string text) {
			text = text.Replace(GetString(984), GetString(1236));
			return text.Replace(GetString(1218), GetString(1236));
		}

		public unsafe void WriteString(string text) {
			if (handle.Pointer == null) {
				throw new EFTDIException(GetString(1700));
			}
			// One byte per char and no terminator, since FT_Write takes an explicit length; the
			// finally block frees the buffer on both throw paths.
			IntPtr buffer = Marshal.AllocHGlobal(text.Length);
			try {
				byte* data = (byte*)buffer.ToPointer();
				char[] chars = text.ToCharArray();
				for (int i = 0; i < chars.Length; i++) {
					data[i] = (byte)chars[i];
				}
				uint written = 0u;
				if (FT_Write(handle.Pointer, data, (uint)chars.Length, &written) != 0u) {
					throw new EFTDIException(GetString(1752));
				}
				// A partial write counts as failure, just as a driver error does.
				if (written != chars.Length) {
					throw new EFTDIException(GetString(1752));
				}
			} finally {
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// The probe runs in order: send resource 984, wait 100 ms, purge to drop any earlier
		/// reply, send 812, then read one line. The device is closed afterwards even if it was open
		/// before, but an exception skips that close.
		/// </summary>
		public bool Initialize() {
			if (!IsOpen()) {
				OpenDevice();
			}
			WriteString(GetString(984));
			Thread.Sleep(100);
			PurgeBuffers();
			WriteString(GetString(812));
			string response = ReadResponse();
			CloseDevice();
			return response.StartsWith(GetString(1812));
		}

		public bool Open() { return OpenDevice(); }

		public void Close() { CloseDevice(); }

		/// <summary>
		/// Reads up to count bytes, waiting at most the read timeout; what came by then is
		/// returned, an empty array when nothing did.
		/// </summary>
		public unsafe byte[] Read(int count) {
			if (handle.Pointer == null) {
				throw new EFTDIException(GetString(1492));
			}
			byte[] data = new byte[count];
			uint read = 0u;
			fixed (byte* buffer = data) {
				if (FT_Read(handle.Pointer, buffer, (uint)count, &read) != 0u) {
					throw new EFTDIException(GetString(1548));
				}
			}
			// Trims the array to the count that arrived; for example, a request for 16 bytes with
			// 5 arriving returns a 5-byte array.
			Array.Resize(ref data, (int)read);
			return data;
		}

		public unsafe void Write(byte[] data) {
			if (handle.Pointer == null) {
				throw new EFTDIException(GetString(1700));
			}
			uint written = 0u;
			// Pins the array for the call, and a short write throws the same error as a failed
			// FT_Write.
			fixed (byte* buffer = data) {
				if (FT_Write(handle.Pointer, buffer, (uint)data.Length, &written) != 0u || written != data.Length) {
					throw new EFTDIException(GetString(1752));
				}
			}
		}

		private static string GetString(int id) {
			return Converter.GetResource(id);
		}
	}
}
