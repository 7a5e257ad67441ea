/*
 * Identifies the device behind a named serial port and builds a UARTDevDescr for it, or returns
 * null when nothing usable answers. Search first tries a frame-per-byte probe at 57600 baud and,
 * if nothing comes back, falls back to text requests at 19200 baud. SearchBinary instead sends
 * CRC-framed packets at 921600 baud. Every request opens the port, writes, waits, reads and closes
 * again, so no port state is kept between calls. Both search paths apply the same family filter
 * before returning, and two helpers send a switch-to-bootloader command in the text or binary
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using ZennoRix.Tools;
using ZennoRix.Devices;
namespace ZennoRix.Devices
{
	public partial class DiscoveryUART
	{
		/// <summary>
		/// Sent by Search one byte at a time, each byte wrapped in its own frame by
		/// SendBinarySequence.
		/// </summary>
		private static readonly byte[] SEARCH_SEQUENCE;
		/// <summary>
		/// Copied at SOF_INDEX into every request built by CreateBinaryRequest.
		/// </summary>
		private static readonly byte[] SOF_PATTERN;
		private static readonly CRCTool bcrcTool;
		/// <summary>
		/// Part of each packet that the length byte at PLB_INDEX does not count; a valid reply must
		/// be longer than this.
		/// </summary>
		private static readonly int CORE_PACKET_SIZE;
		private static readonly int SOF_SIZE;
		private static readonly int CMD_SIZE;
		private static readonly int DATA_SIZE;
		private static readonly int DATA2_SIZE;
		private static readonly int CRC_SIZE;
		private static readonly int SOF_INDEX;
		/// <summary>
		/// Index of the length byte; replies are CRC-checked from here over as many bytes as it
		/// states.
		/// </summary>
		private static readonly int PLB_INDEX;
		private static readonly int CMD_INDEX;
		private static readonly int DATA_INDEX;
		private static readonly int DATA2_INDEX;

		#region public static UARTDevDescr Search(DevFamily family, string a_port_name)
		/// <summary>
		/// The binary probe is tried first; any non-empty reply without error commits to that path,
		/// and a failed probe leaves the text path as the only fallback.
		/// </summary>
		public static UARTDevDescr Search(DevFamily family, string a_port_name)
		{
			FlashVer version;
			UInt32 id;
			byte   dev_type;
			bool   is_binary;
			bool   found;
			byte[] buffer;
			string version_text;
			RequestError error;
			UARTDevDescr device;

			version = new FlashVer(0);
			id = 0;
			dev_type = (byte)DevTypes.Unknown;
			is_binary = false;
			error = RequestError.Ok;

			buffer = SendBinarySequence(SEARCH_SEQUENCE, a_port_name, out error);
			if((buffer.Length > 0) && (error == RequestError.Ok))
			{
				is_binary = true;
				// In a binary reply, bytes 0..3 form the id and byte 3 alone also gives the device
				// type.
				if(buffer.Length > 3)
				{
					dev_type = buffer[3];
					id = BitConverter.ToUInt32(buffer, 0);
				}
				// Pause before the port is reopened for the second probe.
				Thread.Sleep(100);

				// The device type just read is sent back as a one-byte sequence; a reply of at
				// least 12 bytes carries the version in bytes 8..11.
				buffer = SendBinarySequence(new byte[] { dev_type }, a_port_name, out error);
				if((error == RequestError.Ok) && (buffer.Length > 11))
					version = new FlashVer(BitConverter.ToUInt32(buffer, 8));
			}
			else
			{
				buffer = ReadAsciiId(a_port_name, 19200, out found);
				if(found)
				{
					// The hex text is most significant byte first, so byte 0 is the type;
					// reversing lets BitConverter read it on a little-endian machine. Example:
					// "0A123456" gives type 0x0A and id 0x0A123456.
					dev_type = buffer[0];
					Array.Reverse(buffer);
					id = BitConverter.ToUInt32(buffer, 0);

					version_text = ReadVersion(a_port_name, 19200, out found);
					if(found)
						version = new FlashVer(version_text);
				}
			}

			device = new UARTDevDescr((DevTypes)dev_type, DevMediaType.UART, version, id, is_binary, a_port_name, false);
			// Unknown is never returned. A matching family is returned; otherwise a device is kept
			// only when no family was asked for or the type is UnsupportedDevice.
			if(device.Type == DevTypes.Unknown)
				return null;
			if(device.Family == family)
				return device;
			if((family != DevFamily.Undefined) && (device.Type != DevTypes.UnsupportedDevice))
				return null;
			return device;
		}
		#endregion public static UARTDevDescr Search(DevFamily family, string a_port_name)

		#region private static byte[] SendBinarySequence(byte[] data, string port_name, out RequestError error)
		/// <summary>
		/// Returns an empty array when the port can't be opened or a write fails; otherwise
		/// whatever ReadBytesFromPort collects after the last frame.
		/// </summary>
		private static byte[] SendBinarySequence(byte[] data, string port_name, out RequestError error)
		{
			byte[] ret;
			SerialPort port;
			int i;

			ret = new byte[0];
			port = OpenPort(port_name, 57600, out error);
			if(error == RequestError.Busy)
				return ret;

			for(i = 0; i < data.Length; i++)
			{
				// A byte equal to 12 gets a 150 ms pause before its frame instead of 30 ms.
				if(data[i] == 12)
					Thread.Sleep(150);
				else
					Thread.Sleep(30);

				// Each byte goes out inside a fixed 8-byte frame, at position 3.
				WriteToPort(port, new byte[] { 1, 0, 0, data[i], 8, 0, 0, 0 }, out error);
				if(error != RequestError.Ok)
				{
					ClosePort(port);
					return ret;
				}
			}

			// Gives the device time to answer before the read starts; the read waits up to 1000 ms
			// for the first byte.
			Thread.Sleep(150);
			ret = ReadBytesFromPort(port, 1000, out error);
			ClosePort(port);
			return ret;
		}
		#endregion private static byte[] SendBinarySequence(byte[] data, string port_name, out RequestError error)

		#region private static string ReadVersion(string port_name, int baudrate, out bool found)
		/// <summary>
		/// Finds the marker line in the reply, then returns the text after the separator found at
		/// least 8 characters past the marker, up to that line's end. Example: marker at 10,
		/// separator at 20, terminator at 25 gives Substring(21, 4).
		/// </summary>
		private static string ReadVersion(string port_name, int baudrate, out bool found)
		{
			string ret;
			RequestError error;
			string answer;
			int start;
			int pos;
			int line_end;

			ret = "";
			found = false;
			error = RequestError.Ok;
			answer = SyncASCIIRequest(port_name, baudrate, 1000, GetResourceString(914), out error);
			if((answer.Length > 0) && (error == RequestError.Ok))
			{
				start = answer.IndexOf(GetResourceString(928));
				if(start != -1)
				{
					pos = answer.IndexOf(GetResourceString(948), start + 8);
					// The end of the marker's line, as an index into the reply (-1 when it has none).
					line_end = start + GetLineLengthAt(answer, start);
					if((pos != -1) && (line_end != -1))
					{
						ret = answer.Substring(pos + 1, line_end - (pos + 1));
						found = true;
					}
				}
			}
			return ret;
		}
		#endregion private static string ReadVersion(string port_name, int baudrate, out bool found)

		#region private static byte[] ReadAsciiId(string port_name, int baudrate, out bool found)
		/// <summary>
		/// Returns the 4 bytes parsed from the 8 hex characters that follow the two-character
		/// marker in the reply, with found set only then.
		/// </summary>
		private static byte[] ReadAsciiId(string port_name, int baudrate, out bool found)
		{
			byte[] ret;
			RequestError error;
			string answer;
			int pos;
			byte[] bytes;

			found = false;
			ret = new byte[0];
			error = RequestError.Ok;
			// The reply and error of this first request are discarded; only the second request
			// decides the result.
			SyncASCIIRequest(port_name, baudrate, 1000, GetResourceString(954), out error);
			answer = SyncASCIIRequest(port_name, baudrate, 1000, GetResourceString(962), out error);
			if((error == RequestError.Ok) && (answer != ""))
			{
				pos = answer.IndexOf(GetResourceString(0));
				// Needs the marker plus 8 hex characters after it, so at least pos + 10
				// characters.
				if((pos != -1) && (answer.Length >= pos + 10))
				{
					bytes = StringToByteArray(answer.Substring(pos + 2, 8));
					if(bytes.Length == 4)
					{
						ret = bytes;
						found = true;
					}
				}
			}
			return ret;
		}
		#endregion private static byte[] ReadAsciiId(string port_name, int baudrate, out bool found)

		#region protected static string SyncASCIIRequest(string port_name, int baudrate, int read_timeout, string command, out RequestError err)
		/// <summary>
		/// Returns an empty string when opening, writing or reading fails, and also when nothing
		/// arrives within read_timeout, since a timeout alone leaves err Ok.
		/// </summary>
		protected static string SyncASCIIRequest(string port_name, int baudrate, int read_timeout, string command, out RequestError err)
		{
			char[] read;
			SerialPort port;
			string ret;
			int i;

			err = RequestError.Ok;
			read = new char[0];
			port = OpenPort(port_name, baudrate, out err);
			if(err == RequestError.Ok)
			{
				WriteToPort(port, command, out err);
				// Wait 200 ms so the reply has time to start before reading.
				Thread.Sleep(200);
				if(err == RequestError.Ok)
					read = ReadCharsFromPort(port, read_timeout, out err);
			}
			ClosePort(port);

			ret = "";
			for(i = 0; i < read.Length; i++)
				ret = ret + read[i].ToString();
			return ret;
		}
		#endregion protected static string SyncASCIIRequest(string port_name, int baudrate, int read_timeout, string command, out RequestError err)

		#region public static void SendAsciiBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		/// <summary>
		/// Keeps one port open for all repetitions; after a failed write the loop runs on but
		/// writes nothing more. With zero repetitions the port is only opened and closed.
		/// </summary>
		public static void SendAsciiBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		{
			RequestError error;
			SerialPort serial_port;
			int i;
			serial_port = OpenPort(port, 19200, out error);
			for(i = 0; i < numberOfRepetitions; i++)
			{
				if(error == RequestError.Ok)
				{
					WriteToPort(serial_port, "SWITCH_TO_BOOT_REQ()", out error);
					Thread.Sleep(delay);
				}
			}
			ClosePort(serial_port);
		}
		#endregion public static void SendAsciiBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)

		#region public static UARTDevDescr SearchBinary(DevFamily family, string port)
		/// <summary>
		/// Unlike Search, the ping's outcome does not gate the reads; only the serial-number reply
		/// decides whether a type and id are found.
		/// </summary>
		public static UARTDevDescr SearchBinary(DevFamily family, string port)
		{
			UARTDevDescr device;
			UInt32 id;
			DevTypes devType;
			FlashVer version;
			bool success;
			byte[] buffer;

			id = 0;
			devType = DevTypes.Unknown;
			version = new FlashVer(0);
			success = false;

			PingDevice(port, out success);
			buffer = ReadSerialNumber(port, out success);
			if(success && (buffer.Length >= 4))
			{
				devType = (DevTypes)buffer[0];
				// The four payload bytes are reversed before conversion, and byte 0 before
				// reversal is the device type.
				Array.Reverse(buffer);
				id = Convertor.ToUInt32(buffer, 0);

				buffer = ReadVersionBytes(port, out success);
				if(success && (buffer.Length >= 4))
				{
					Array.Reverse(buffer);
					version = new FlashVer(Convertor.ToUInt32(buffer, 0));
				}
			}

			// Marked as not using the byte-sequence protocol, with the final flag set for this
			// packet path; the family filter matches Search.
			device = new UARTDevDescr(devType, DevMediaType.UART, version, id, false, port, true);
			if(device.Type == DevTypes.Unknown)
				return null;
			if(device.Family == family)
				return device;
			if((family != DevFamily.Undefined) && (device.Type != DevTypes.UnsupportedDevice))
				return null;
			return device;
		}
		#endregion public static UARTDevDescr SearchBinary(DevFamily family, string port)

		#region private static byte[] SyncBinaryRequest(string port_name, byte[] command, out RequestError error)
		/// <summary>
		/// Opens at 921600 baud, waits 100 ms after the write, then allows up to 1000 ms for the
		/// first byte of the reply.
		/// </summary>
		private static byte[] SyncBinaryRequest(string port_name, byte[] command, out RequestError error)
		{
			byte[] ret;
			SerialPort port;

			error = RequestError.Ok;
			ret = new byte[0];
			port = OpenPort(port_name, 921600, out error);
			if(error == RequestError.Ok)
			{
				WriteToPort(port, command, out error);
				Thread.Sleep(100);
				if(error == RequestError.Ok)
					ret = ReadBytesFromPort(port, 1000, out error);
			}

			ClosePort(port);
			return ret;
		}
		#endregion private static byte[] SyncBinaryRequest(string port_name, byte[] command, out RequestError error)

		#region private static byte[] ReadVersionBytes(string port, out bool success)
		/// <summary>
		/// Sends the ReadDevType command and returns the 4 bytes after the command byte of a reply
		/// that passes the length and CRC checks.
		/// </summary>
		private static byte[] ReadVersionBytes(string port, out bool success)
		{
			byte[] ret;
			RequestError error;
			byte[] read;

			ret = new byte[0];
			success = false;
			error = RequestError.Ok;
			read = SyncBinaryRequest(port, CreateBinaryRequest(BinaryCommand.ReadDevType), out error);
			// The CRC is run from PLB_INDEX over the length the reply itself states; a result of
			// zero means the reply is accepted.
			if((error == RequestError.Ok) && (read.Length > CORE_PACKET_SIZE) && (bcrcTool.CalcCRCITT(read, PLB_INDEX, read[PLB_INDEX]) == 0))
			{
				ret = new byte[4];
				Array.Copy(read, CMD_INDEX + 1, ret, 0, 4);
				success = true;
			}
			return ret;
		}
		#endregion private static byte[] ReadVersionBytes(string port, out bool success)

		#region private static byte[] ReadSerialNumber(string port, out bool success)
		/// <summary>
		/// Same checks and payload position as ReadVersionBytes, but for the ReadSerialNumber
		/// command.
		/// </summary>
		private static byte[] ReadSerialNumber(string port, out bool success)
		{
			byte[] ret;
			RequestError error;
			byte[] read;

			success = false;
			ret = new byte[0];
			error = RequestError.Ok;
			read = SyncBinaryRequest(port, CreateBinaryRequest(BinaryCommand.ReadSerialNumber), out error);
			if((error == RequestError.Ok) && (read.Length > CORE_PACKET_SIZE) && (bcrcTool.CalcCRCITT(read, PLB_INDEX, read[PLB_INDEX]) == 0))
			{
				ret = new byte[4];
				Array.Copy(read, CMD_INDEX + 1, ret, 0, 4);
				success = true;
			}
			return ret;
		}
		#endregion private static byte[] ReadSerialNumber(string port, out bool success)

		#region private static void PingDevice(string port_name, out bool success)
		/// <summary>
		/// Sends a ping carrying data 16 and data2 0; success needs a CRC-valid reply identical to
		/// the request byte for byte.
		/// </summary>
		private static void PingDevice(string port_name, out bool success)
		{
			RequestError error;
			byte[] read;
			byte[] request;

			success = false;
			error = RequestError.Ok;
			request = CreateBinaryRequest(BinaryCommand.PingReq, 16, 0);
			read = SyncBinaryRequest(port_name, request, out error);
			if((error == RequestError.Ok) && (read.Length > CORE_PACKET_SIZE)
				&& (bcrcTool.CalcCRCITT(read, PLB_INDEX, read[PLB_INDEX]) == 0)
				&& request.SequenceEqual(read))
			{
				success = true;
			}
		}
		#endregion private static void PingDevice(string port_name, out bool success)

		#region private static byte[] CreateBinaryRequest(BinaryCommand cmd, byte? data = null, UInt16? data2 = null)
		/// <summary>
		/// Packet length grows with the optional fields: data2 is only written when data is also
		/// given. The length byte counts everything after CORE_PACKET_SIZE, and the CRC covers that
		/// span minus the CRC itself.
		/// </summary>
		private static byte[] CreateBinaryRequest(BinaryCommand cmd, byte? data = null, UInt16? data2 = null)
		{
			byte[] request;
			if(data != null)
			{
				if(data2 != null)
				{
					request = new byte[CORE_PACKET_SIZE + SOF_SIZE + CMD_SIZE + DATA_SIZE + DATA2_SIZE + CRC_SIZE];
					request[PLB_INDEX] = (byte)(request.Length - CORE_PACKET_SIZE);
					request[CMD_INDEX] = (byte)cmd;
					request[DATA_INDEX] = (byte)data;
					// data2 is stored high byte first: 0x1234 gives 0x12 then 0x34.
					request[DATA2_INDEX] = (byte)(data2 >> 8);
					request[DATA2_INDEX + 1] = (byte)(data2);
				}
				else
				{
					request = new byte[CORE_PACKET_SIZE + SOF_SIZE + CMD_SIZE + DATA_SIZE + CRC_SIZE];
					request[PLB_INDEX] = (byte)(request.Length - CORE_PACKET_SIZE);
					request[CMD_INDEX] = (byte)cmd;
					request[DATA_INDEX] = (byte)data;
				}
			}
			else
			{
				request = new byte[CORE_PACKET_SIZE + SOF_SIZE + CMD_SIZE + CRC_SIZE];
				request[PLB_INDEX] = (byte)(request.Length - CORE_PACKET_SIZE);
				request[CMD_INDEX] = (byte)cmd;
			}
			SOF_PATTERN.CopyTo(request, SOF_INDEX);
			ulong crc = bcrcTool.crctablefast(request, PLB_INDEX, request.Length - CORE_PACKET_SIZE - CRC_SIZE);
			// The CRC is also stored high byte first in the last two bytes: 0xABCD gives 0xAB,
			// 0xCD.
			request[request.Length - 2] = (byte)(crc >> 8);
			request[request.Length - 1] = (byte)(crc);

			return request;
		}
		#endregion private static byte[] CreateBinaryRequest(BinaryCommand cmd, byte? data = null, UInt16? data2 = null)

		#region public static void SendBinaryBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		/// <summary>
		/// Pings first, then sends each switch request as a separate open, write, read and close;
		/// every result, reply and error is ignored.
		/// </summary>
		public static void SendBinaryBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		{
			int i;
			byte[] request;
			RequestError error;
			bool success;

			PingDevice(port, out success);
			for(i = 0; i < numberOfRepetitions; i++)
			{
				request = CreateBinaryRequest(BinaryCommand.SwitchToBootReq, null, null);
				SyncBinaryRequest(port, request, out error);
				Thread.Sleep(delay);
			}
		}
		#endregion public static void SendBinaryBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)

		#region protected static void WriteToPort(SerialPort port, byte[] data, out RequestError err)
		/// <summary>
		/// A null port or any exception from the write is reported as ReadWrite, never thrown.
		/// </summary>
		protected static void WriteToPort(SerialPort port, byte[] data, out RequestError err)
		{
			#region if
			if(port != null)
			{
				err = RequestError.Ok;
				try
				{
					port.Write(data, 0, data.Length);
				}
				catch
				{
					err = RequestError.ReadWrite;
				}
			}
			#endregion if
			else
				err = RequestError.ReadWrite;
		}
		#endregion protected static void WriteToPort(SerialPort port, byte[] data, out RequestError err)

		#region protected static void WriteToPort(SerialPort port, string data, out RequestError err)
		protected static void WriteToPort(SerialPort port, string data, out RequestError err)
		{
			#region if
			if(port != null)
			{
				err = RequestError.Ok;
				try
				{
					port.Write(data);
				}
				catch
				{
					err = RequestError.ReadWrite;
				}
			}
			#endregion if
			else
				err = RequestError.ReadWrite;
		}
		#endregion protected static void WriteToPort(SerialPort port, string data, out RequestError err)

		#region protected static void ClosePort(SerialPort port)
		/// <summary>
		/// Accepts a null or never-opened port, since OpenPort can hand back one that failed to
		/// open; close errors are swallowed.
		/// </summary>
		protected static void ClosePort(SerialPort port)
		{
			#region try
			try
			{
				if(port != null)
				{
					if(port.IsOpen)
						port.Close();
				}
			}
			catch
			{
			}
			#endregion try
		}
		#endregion protected static void ClosePort(SerialPort port)

		#region protected static SerialPort OpenPort(string port_name, int boundrate, out RequestError err)
		/// <summary>
		/// Opens 8N1 with no handshake. When Open throws, the unopened port is still returned with
		/// Busy, so callers must check err before using it.
		/// </summary>
		protected static SerialPort OpenPort(string port_name, int boundrate, out RequestError err)
		{
			SerialPort port;
			err = RequestError.Ok;
			port = new SerialPort(port_name, boundrate, Parity.None, 8, StopBits.One);
			port.Handshake = Handshake.None;
			port.ReadTimeout = 500;
			port.WriteTimeout = 1000;
			#region Open
			try
			{
				port.Open();
			}
			catch
			{
				err = RequestError.Busy;
			}
			#endregion Open
			return port;
		}
		#endregion protected static SerialPort OpenPort(string port_name, int boundrate, out RequestError err)

		#region protected static byte[] ReadBytesFromPort(SerialPort port, int read_timeout, out RequestError err)
		/// <summary>
		/// Waits read_timeout for the first byte, then up to 20 ms in one Read for the rest, at
		/// most 1024 bytes. A timeout keeps what was read and leaves err Ok, so silence yields an
		/// empty array with no error. The loop body always returns on its first pass.
		/// </summary>
		protected static byte[] ReadBytesFromPort(SerialPort port, int read_timeout, out RequestError err)
		{
			byte[] buffer;
			int offset;
			byte[] read;
			#region for(;;)
			for(;;)
			{
				#region if
				if(port != null)
				{
					err = RequestError.Ok;
					buffer = new byte[1024];
					offset = 0;
					#region try
					try
					{
						port.ReadTimeout = read_timeout;
						buffer[offset] = (byte)port.ReadByte();
						offset++;
						port.ReadTimeout = 20;
						offset += port.Read(buffer, offset, buffer.Length - offset);
					}
					catch(TimeoutException)
					{
					}
					catch
					{
						err = RequestError.ReadWrite;
					}
					#endregion try
					read = new byte[offset];
					Array.Copy(buffer, read, offset);
					return read;
				}
				#endregion if
				else
					err = RequestError.ReadWrite;
				return new byte[0];
			}
			#endregion for(;;)
		}

		#endregion protected static byte[] ReadBytesFromPort(SerialPort port, int read_timeout, out RequestError err)

		#region protected static char[] ReadCharsFromPort(SerialPort port, int read_timeout, out RequestError err)
		/// <summary>
		/// Reads text the same way ReadBytesFromPort reads bytes: the first char may take up to
		/// read_timeout, then one Read of at most 1024 chars with a 20 ms timeout.
		/// </summary>
		protected static char[] ReadCharsFromPort(SerialPort port, int read_timeout, out RequestError err)
		{
			char[] buffer;
			int offset;
			offset = 0;
			#region for(;;)
			for(;;)
			{
				#region if
				if(port != null)
				{
					err = RequestError.Ok;
					buffer = new char[1024];
					#region try
					try
					{
						port.ReadTimeout = read_timeout;
						buffer[offset] = (char)port.ReadChar();
						offset++;
						port.ReadTimeout = 20;
						// Mono's Read(char[]) reads until count or the timeout, and a timeout loses
						// what it read: it is asked for only what is buffered.
						offset += port.Read(buffer, offset, Math.Min(port.BytesToRead, buffer.Length - offset));
					}
					catch(TimeoutException)
					{
					}
					catch
					{
						err = RequestError.ReadWrite;
					}
					#endregion try
					char[] read = new char[offset];
					Array.Copy(buffer, read, offset);
					return read;
				}
				#endregion if
				else
					err = RequestError.ReadWrite;

				return new char[0];
			}
			#endregion for(;;)
		}

		#endregion protected static char[] ReadCharsFromPort(SerialPort port, int read_timeout, out RequestError err)

		#region protected static byte[] StringToByteArray(string hex)
		/// <summary>
		/// Parses two hex digits per byte: "1A2B" gives { 0x1A, 0x2B }.
		/// </summary>
		protected static byte[] StringToByteArray(string hex)
		{
			int length;
			byte[] bytes;
			int i;

			length = hex.Length;
			bytes = new byte[length / 2];
			for(i = 0; i < length; i += 2)
				bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			return bytes;
		}
		#endregion protected static byte[] StringToByteArray(string hex)

		#region private static int GetLineLengthAt(string text, int start)
		/// <summary>
		/// Returns the distance from start to the nearer CR or LF. Example: "ab\r\n" from 0 gives
		/// 2. With neither present it returns -1 - start, so start plus the result is -1.
		/// </summary>
		private static int GetLineLengthAt(string text, int start)
		{
			int lf_pos;
			int cr_pos;

			lf_pos = text.IndexOf('\n', start);
			cr_pos = text.IndexOf('\r', start);
			if(lf_pos == -1)
				return cr_pos - start;
			if(cr_pos == -1)
				return lf_pos - start;
			if(lf_pos < cr_pos)
				return lf_pos - start;
			return cr_pos - start;
		}
		#endregion private static int GetLineLengthAt(string text, int start)

		#region private static string GetResourceString(int index)
		/// <summary>
		/// Looks up a string by its index in the device name table; the protocol markers and
		/// commands used above come from here.
		/// </summary>
		private static string GetResourceString(int index)
		{
			return (string)ResourceManagerHost.DeviceNameTable.GetString(index);
		}
		#endregion private static string GetResourceString(int index)
	}
}
