/*
 * Writes a text log of commands sent to a motion controller, of its status reports and of other
 * events, and can also write a binary file of trajectory points. The constructor rotates numbered
 * text logs in a Logs folder under the working directory and opens the writer that every later
 * method appends to. AddCommand asks the parser for the command code and builds a line from a
 * header, a body decoder chosen for that code, and the time elapsed since the previous command or
 * status. AddStatus, AddFeaturesPacket, AddString and the AddReadFail overloads write to the same
 * writer, and Close releases both files.
 */
using System;
using System.Linq;
using ZennoRix.Devices;
using DalroRa.Packets;
using DalroRa.Parsers;
using ZennoRix.Tools;
using ZennoRix.THC;
using Commands = DalroRa.Packets.Commands;
using DalroRa;
using System.IO;

namespace DalroRa
{
	/// <summary>
	/// A simple logger to log backplot and data exchange to files.
	/// </summary>
	public class Logger
	{
		private string m_path;
		/// <summary>
		/// Logs folder under the working directory. The rotated text logs and the tmp folder for
		/// trajectory data live here.
		/// </summary>
		private string m_logdir;
		/// <summary>
		/// Text log writer with AutoFlush on, so each write reaches the file at once.
		/// </summary>
		private StreamWriter m_sw;
		/// <summary>
		/// Binary trajectory file. It stays null unless trajectory logging was requested.
		/// </summary>
		private FileStream m_fs;
		private IParser m_parser;
		/// <summary>
		/// Static, so every Logger instance shares one timestamp. LogDelay and AddStatus both
		/// measure from it and reset it.
		/// </summary>
		static DateTime m_prev;

		private bool m_initialized;			// A status packet was received. Initial state has been saved in the log.
		private bool m_logTraj;				// Whether to log trajectory points
		/// <summary>
		/// Starts above 255 so the first trajectory packet is always accepted, because no real byte
		/// index can equal it.
		/// </summary>
		private uint m_trajOffset = 0xffff;	// Index of the last logged trajectory packet
		/// <summary>
		/// Running count printed by the parameterless AddReadFail. Post-increment makes the first
		/// failure print 0.
		/// </summary>
		private int m_readfails;

		/// <summary>
		/// Opens a file for the logging.
		/// </summary>
		/// <param name="FileName">Filename of the log. A full file path must be provided if working directory is different from the program's directory.</param>
		/// <param name="aParser">Underlying backplot parser</param>
		/// <param name="aFileHeader">File header to be inserted in the file</param>
		/// <param name="LogTrajectory">Whether to log trajectory points</param>
		public Logger(string FileName, IParser aParser, string aFileHeader, bool LogTrajectory)
		{
			// Active log name plus four older generations; the .4.log file is dropped on each
			// rotation.
			string strlog;
			string log1;
			string log2;
			string log3;
			string log4;
			string bindir;

			try
			{
				// Paths are built from the process working directory, not from the program's
				// directory.
				m_path = Environment.CurrentDirectory;
				m_logdir = Path.Combine(m_path, "Logs");
				strlog = Path.Combine(m_logdir, FileName) + ".log";
				log1 = Path.Combine(m_logdir, FileName) + ".1.log";
				log2 = Path.Combine(m_logdir, FileName) + ".2.log";
				log3 = Path.Combine(m_logdir, FileName) + ".3.log";
				log4 = Path.Combine(m_logdir, FileName) + ".4.log";

				//remove logs left in the working directory
				DeleteOldLogs(Path.Combine(m_path, FileName));

				if (!Directory.Exists(m_logdir))
					Directory.CreateDirectory(m_logdir);

				//keep the previous logs
				if (File.Exists(log4))
					File.Delete(log4);
				// Rotation runs oldest first so each Move targets a name already freed. File.Move
				// throws if the destination exists, and the constructor then throws that error.
				if (File.Exists(log3))
					File.Move(log3, log4);
				if (File.Exists(log2))
					File.Move(log2, log3);
				if (File.Exists(log1))
					File.Move(log1, log2);
				if (File.Exists(strlog))
					File.Move(strlog, log1);

				// StreamWriter(path) overwrites; the previous content was already moved to the
				// .1.log name above.
				m_sw = new StreamWriter(strlog);
				m_sw.AutoFlush = true;
			}
			catch
			{
				// A log that cannot be rotated or opened is reported to the caller.
				throw;
			}
			// Failures opening the trajectory file reach the caller as well.
			m_logTraj = LogTrajectory;
			if (m_logTraj)
			{
				bindir = Path.Combine(m_logdir, "tmp");
				if (!Directory.Exists(bindir))
					Directory.CreateDirectory(bindir);
				// FileMode.Create truncates an existing .bin file, so trajectory data from a
				// previous run is not kept.
				m_fs = new FileStream(Path.Combine(bindir, FileName) + ".bin", FileMode.Create);
			}
			m_parser = aParser;
			m_prev = DateTime.Now;
			// The header is the first line in the new log.
			m_sw.WriteLine(aFileHeader);
		}

		/// <summary>
		/// Deletes the given base name's .log, .1.log and .2.log in the working directory. It then
		/// deletes every *.log there, listed before the deletions. Any error is swallowed, so the
		/// constructor continues either way.
		/// </summary>
		private void DeleteOldLogs(string aBaseName)
		{
			try
			{
				string vstrlog = aBaseName + ".log";
				string vstrtmp = aBaseName + ".1.log";
				string vstrbak = aBaseName + ".2.log";

				string[] flist = Directory.GetFiles(Environment.CurrentDirectory, "*.log");
				if (File.Exists(vstrlog))
					File.Delete(vstrlog);
				if (File.Exists(vstrtmp))
					File.Delete(vstrtmp);
				if (File.Exists(vstrbak))
					File.Delete(vstrbak);

				for (int i = 0; i < flist.Length; i++)
					File.Delete(flist[i]);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Closes log opened by log constructor.
		/// </summary>
		public void Close()
		{
			// Null checks let Close run when trajectory logging was off and m_fs was never
			// created.
			if (m_sw != null)
				m_sw.Close();
			if (m_fs != null)
				m_fs.Close();
		}

		/// <summary>
		/// Adds arbitrary user data to the log
		/// </summary>
		/// <param name="a_string">Text to be addded</param>
		public void AddString(string a_string)
		{
			try
			{
				m_sw.WriteLine(a_string);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Signifies read failure.
		/// </summary>
		public void AddReadFail()
		{
			try
			{
				// Post-increment formats the current count before raising it, so successive calls
				// print 0, 1, 2 and so on.
				m_sw.WriteLine(string.Format("READ_FAIL {0}", new object[]
				{
					m_readfails++
				}));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Signifies read failure with comment.
		/// </summary>
		/// <param name="aComment"></param>
		public void AddReadFail(string aComment)
		{
			// Unlike the parameterless overload there is no try/catch here, so a write error
			// reaches the caller.
			m_sw.WriteLine(string.Format("READ_FAIL {0}", new object[]
			{
				aComment
			}));
		}

		/// <summary>
		/// Adds a command packet from CM to the log
		/// </summary>
		/// <param name="aPacket"></param>
		public void AddCommand(byte[] aPacket)
		{
			// Each case writes a header with no line end, then a body, then LogDelay, which ends
			// the line. cmdBootloader, cmdEthParm and unknown codes are all logged as NONE with
			// raw bytes.
			switch (m_parser.GetCommand(aPacket))
			{
			case Commands.cmdReset:
				LogCommandHeader(aPacket, "RESET");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdHome:
				LogCommandHeader(aPacket, "HOME");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdCoords:
				LogCommandHeader(aPacket, "COORDS");
				LogThcOffsets(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdSetOutputs:
				LogCommandHeader(aPacket, "SET_OUTPUTS");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdProbe:
				LogCommandHeader(aPacket, "PROBE");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdEStop:
				LogCommandHeader(aPacket, "ESTOP");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdStopMoving:
				LogCommandHeader(aPacket, "STOP");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdCfgAxesIO:
				LogCommandHeader(aPacket, "IO_SETTINGS");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdTrajectory:
				LogCommandHeader(aPacket, "TRAJECTORY");
				LogTrajectoryPoints(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdPinconfig:
				LogCommandHeader(aPacket, "PIN_CONFIG");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				// LogPin writes whole lines, so the pin list follows the command's line instead of
				// sitting inside it.
				LogPinConfig(aPacket);
				return;
			case Commands.cmdDrvPWMs:
				LogCommandHeader(aPacket, "PWMS");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdHLEnable:
				LogCommandHeader(aPacket, "HL_ENABLE");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdFeatures:
				LogCommandHeader(aPacket, "FEATURES");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdJog:
				LogCommandHeader(aPacket, "JOG");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdTHC:
				LogCommandHeader(aPacket, "THC");
				LogThcSettings(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdTHCVoltage:
				LogCommandHeader(aPacket, "THC_VOLTAGE");
				LogThcVoltage(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdBacklash:
				LogCommandHeader(aPacket, "BACKLASH");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdFRO:
				LogCommandHeader(aPacket, "FRO");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdSoftLimCtl:
				LogCommandHeader(aPacket, "SOFTLIM_CTL");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdSoftLimCfg:
				LogCommandHeader(aPacket, "SOFTLIM_CFG");
				LogSoftLimitConfig(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdJumpOnPierce:
				LogCommandHeader(aPacket, "JUMP_ON_PIERCE");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			case Commands.cmdBootloader:
			case Commands.cmdEthParm:
			default:
				LogCommandHeader(aPacket, "NONE");
				LogPacketData(aPacket);
				LogDelay(aPacket);
				return;
			}
		}

		private void LogCommandHeader(byte[] aPacket, string aName)
		{
			// Format places the index as argument 2 and the length as argument 1, giving "CMD_name
			// #index (length bytes)".
			m_sw.Write(string.Format("CMD_{0} #{2} ({1} bytes)", new object[]
			{
				aName,
				m_parser.GetLength(aPacket),
				m_parser.GetIndex(aPacket)
			}));
		}

		/// <summary>
		/// Elapsed time since the previous command or status, in milliseconds. Ticks are 100 ns
		/// each, so 10000 ticks is 1 ms; for example, 52 000 ticks gives 5.2.
		/// </summary>
		private void LogDelay(byte[] aPacket)
		{
			DateTime now = DateTime.Now;
			double delay = (now.Ticks - m_prev.Ticks) / 10000.0;

			// Reads the clock a second time, so the time spent formatting falls outside the next
			// measured delay.
			m_prev = DateTime.Now;
			m_sw.WriteLine(string.Format("CMD_PING ({0} PROC_DELAY)", delay));
		}

		private void LogTrajectoryPoints(byte[] aPacket)
		{
			byte index;
			int i;

			// Byte 4 holds the point count. The count is logged even when trajectory logging is
			// off.
			m_sw.Write(string.Format("CMD_TRAJECTORY [{0} POINTS]", aPacket[4]));
			index = m_parser.GetIndex(aPacket);
			if (!m_logTraj)
				return;
			// Accepts a packet only if its index is 1 to 127 ahead of the last logged one, modulo
			// 256. With last 10, index 11 gives (byte)0 and is kept. Index 10 gives (byte)-1 = 255
			// and is skipped as a repeat. With last 250, index 5 gives (byte)10 and is kept across
			// the wrap.
			if (m_trajOffset <= 255u && (byte)(index - m_trajOffset - 1u) >= 127)
				return;
			m_trajOffset = index;
			if (m_fs == null)
				return;
			// Each point occupies 24 bytes starting at offset 8, and only its first 12 bytes are
			// saved. For 3 points the reads start at 8, 32 and 56.
			for (i = 0; i < aPacket[4]; i++)
				m_fs.Write(aPacket, 8 + i * 24, 12);
			m_fs.Flush();
		}

		private void LogThcOffsets(byte[] aPacket)
		{
			// Three 32-bit values at offsets 4, 8 and 12. The casts to int print values above
			// int.MaxValue as negative.
			m_sw.Write(string.Format("CMD_THC_OFFSETS [U:{0}, Ul:{1}, Ll:{2}]", new object[]
			{
				(int)Convertor.ToUInt32(aPacket, 4),
				(int)Convertor.ToUInt32(aPacket, 8),
				(int)Convertor.ToUInt32(aPacket, 12)
			}));
		}

		private void LogSoftLimitConfig(byte[] aPacket)
		{
			// Prints the byte at offset 12 first, then the 32-bit values at offsets 4 and 8.
			m_sw.Write(string.Format(" [{0}, {1}, {2}]", new object[]
			{
				aPacket[12],
				(int)Convertor.ToUInt32(aPacket, 4),
				(int)Convertor.ToUInt32(aPacket, 8)
			}));
		}

		private void LogPin(byte aPin, string aName)
		{
			// 255 marks an unused entry and writes nothing. Otherwise the low 7 bits are the pin
			// number and the top bit adds "low"; for example 0x85 prints pin 5 low.
			if (aPin != 255)
			{
				m_sw.WriteLine(string.Format("{0} PIN: {1} => {2}", new object[]
				{
					aName.PadLeft(23),
					aPin & 127,
					((aPin & 128) != 0) ? "low" : ""
				}));
			}
		}

		private void LogPinConfig(byte[] aPacket)
		{
			// Bytes 5 to 51 are read in order, one entry each, so the packet must be at least 52
			// bytes long.
			LogPin(aPacket[5], "ESTOP");
			LogPin(aPacket[6], "HARD_LIM_OFF");
			LogPin(aPacket[7], "OVERSHOOT");
			LogPin(aPacket[8], "MAX_SPD[0]");
			LogPin(aPacket[9], "MAX_SPD[1]");
			LogPin(aPacket[10], "MAX_SPD[2]");
			LogPin(aPacket[11], "MAX_SPD[3]");
			LogPin(aPacket[12], "SCALE[0]");
			LogPin(aPacket[13], "SCALE[1]");
			LogPin(aPacket[14], "SCALE[2]");
			LogPin(aPacket[15], "SCALE[3]");
			LogPin(aPacket[16], "MAX_ACCEL[0]");
			LogPin(aPacket[17], "MAX_ACCEL[1]");
			LogPin(aPacket[18], "MAX_ACCEL[2]");
			LogPin(aPacket[19], "MAX_ACCEL[3]");
			LogPin(aPacket[20], "ZERO_POSITION[0]");
			LogPin(aPacket[21], "ZERO_POSITION[1]");
			LogPin(aPacket[22], "ZERO_POSITION[2]");
			LogPin(aPacket[23], "ZERO_POSITION[3]");
			LogPin(aPacket[24], "PROBE");
			LogPin(aPacket[25], "BAUD");
			LogPin(aPacket[26], "THC_CHANNEL");
			LogPin(aPacket[27], "HOME_SPD[0]");
			LogPin(aPacket[28], "HOME_SPD[1]");
			LogPin(aPacket[29], "HOME_SPD[2]");
			LogPin(aPacket[30], "HOME_SPD[3]");
			LogPin(aPacket[31], "PROBE_SPD[0]");
			LogPin(aPacket[32], "PROBE_SPD[1]");
			LogPin(aPacket[33], "PROBE_SPD[2]");
			LogPin(aPacket[34], "PROBE_SPD[3]");
			LogPin(aPacket[35], "TJUMP_OFS");
			LogPin(aPacket[36], "IO_SETTINGS");
			LogPin(aPacket[37], "MAIN_AXIS");
			LogPin(aPacket[38], "AXIS[2]");
			LogPin(aPacket[39], "AXIS[3]");
			LogPin(aPacket[40], "LIM_POSITIVE_LOGIC");
			LogPin(aPacket[41], "LIM_ENABLE");
			LogPin(aPacket[42], "THC_CONFIG");
			LogPin(aPacket[43], "ETHERNET_ADDRESS");
			LogPin(aPacket[44], "MAX_JOG_SPEED");
			LogPin(aPacket[45], "MAX_JOG_NUDGE");
			LogPin(aPacket[46], "SLOW_PROBE_SPEED");
			LogPin(aPacket[47], "JERK");
			LogPin(aPacket[48], "MAX_FEEDRATE");
			LogPin(aPacket[49], "SL_ENABLE");
			LogPin(aPacket[50], "SL_NEGATIVE[0]");
			LogPin(aPacket[51], "SL_NEGATIVE[1]");
		}

		private void LogThcSettings(byte[] aPacket)
		{
			// Values are printed in the order offset 4, 12, 8. BitConverter follows the machine's
			// byte order.
			m_sw.Write(string.Concat(new string[]
			{
				"CMD_HOMING #",
				BitConverter.ToInt32(aPacket, 4).ToString(),
				" AXES_VALID #",
				BitConverter.ToInt32(aPacket, 12).ToString(),
				" FEATURES ",
				BitConverter.ToInt32(aPacket, 8).ToString()
			}));
		}

		private void LogThcVoltage(byte[] aPacket)
		{
			int mode = BitConverter.ToInt32(aPacket, 4);
			// The value at offset 4 is printed both as a mode, where zero means MPG, and as a
			// 16.16 fixed-point figure; 131072 gives 2.0.
			double rpm = mode / 65536.0;
			uint speed = BitConverter.ToUInt32(aPacket, 8);
			uint accel = BitConverter.ToUInt32(aPacket, 12);
			uint features = BitConverter.ToUInt32(aPacket, 16);
			// Spindle is scaled by 2^20, and the start and end scales by 2^16. For example 98304 /
			// 65536 gives 1.5.
			double spindle = BitConverter.ToUInt32(aPacket, 20);
			double start_scale = BitConverter.ToUInt32(aPacket, 24);
			double end_scale = BitConverter.ToUInt32(aPacket, 28);
			m_sw.Write(string.Concat(new string[]
			{
				"CMD_JOG ",
				(mode == 0) ? "MPG" : "JOGGING",
				" SPEED ",
				THCData.ConvertInternalToDouble(speed).ToString(),
				" ACCELERATION SCALE ",
				THCData.ConvertInternalToDouble(accel).ToString(),
				" RPM ",
				rpm.ToString(),
				" FEATURES ",
				features.ToString(),
				" SPINDLE SWITCH ",
				(spindle / 1048576.0).ToString(),
				" START SCALE ",
				(start_scale / 65536.0).ToString(),
				" END SCALE ",
				(end_scale / 65536.0).ToString()
			}));
		}

		private void LogPacketData(byte[] aPacket)
		{
			// Prints bytes from offset 4 up to, but not including, the last two bytes. A 10-byte
			// packet prints bytes 4 to 7. Packets shorter than 6 bytes print only a closing brace.
			if (aPacket.Length >= 6)
			{
				for (int i = 4; i < aPacket.Length - 2; i++)
				{
					m_sw.Write(string.Format("\t, {0}", aPacket[i]));
				}
			}
			else
				m_sw.Write("}");
		}

		/// <summary>
		/// Logs a controller features packet
		/// </summary>
		/// <param name="a_data">data received</param>
		public void AddFeaturesPacket(byte[] a_data)
		{
			byte first;
			byte last;
			uint count;
			uint value;
			int i;

			m_sw.WriteLine("FEATURES");
			m_sw.Write("SPECS:");
			// Bytes 2 and 3 give the start and end offsets of a run of 16-bit IDs, read two bytes
			// at a time. With first 4 and last 8, IDs come from offsets 4 and 6.
			first = a_data[2];
			last = a_data[3];
			for (i = first; i < last; i += 2)
			{
				ushort id = BitConverter.ToUInt16(a_data, i);
				m_sw.Write("SPECS ID = " + id.ToString());
			}
			m_sw.WriteLine("");
			// The count and the value sit 4 and 8 bytes past the end offset. They are followed by
			// count pairs of 32-bit numbers, 8 bytes per pair; with count 2 the pairs start at
			// last+12 and last+20.
			count = BitConverter.ToUInt32(a_data, last + 4);
			value = BitConverter.ToUInt32(a_data, last + 8);
			m_sw.WriteLine("*****************");
			m_sw.WriteLine(string.Concat("VALUE ", value.ToString(), "."));
			for (i = 0; i < count; i++)
			{
				uint minval = BitConverter.ToUInt32(a_data, last + 12 + i * 8);
				uint maxval = BitConverter.ToUInt32(a_data, last + 12 + i * 8 + 4);
				m_sw.WriteLine(string.Concat(new string[]
				{
					"PROTOCOL VERSION ",
					minval.ToString(),
					" . ",
					maxval.ToString(),
					"."
				}));
			}
			m_sw.WriteLine("*****************");
		}

		/// <summary>
		/// Adds device status to the log
		/// </summary>
		/// <param name="S"></param>
		public void AddStatus(DevState S)
		{
			DateTime now = DateTime.Now;
			// Measured from the last command or status, like LogDelay, and printed at the end of
			// the line as T.
			double delay = (now.Ticks - m_prev.Ticks) / 10000.0;
			string error;
			string ecode;
			string state;
			string thc;

			// The timestamp is reset before the validity check, so an invalid status still
			// restarts the delay measurement.
			m_prev = DateTime.Now;
			if (!S.Valid)
			{
				m_sw.WriteLine(string.Format("DEVICE STATUS = Invalid, VERSION = {0}", new object[]
				{
					S.Version
				}));
				return;
			}
			// The version line is written once for each Logger, on the first valid status. The top
			// 8 bits, next 8 bits and low 16 bits give the three parts; 0x01020003 prints 1.2.3.
			if (!m_initialized)
			{
				m_sw.WriteLine(string.Format("DEVICE VERSION = {0}.{1}.{2}", new object[]
				{
					S.Version >> 24,
					S.Version >> 16 & 255u,
					S.Version & 65535u
				}));
				m_initialized = true;
			}

			if (S.eFound)
			{
				// An error code not matched below keeps the text NONE but still shows its number.
				error = "NONE";
				switch (S.eCode)
				{
					case Errors.errEStopCmd:
						error = "ENUM_ECODE_ESTOP_CMD";
						break;
					case Errors.errBufIsFull:
						error = "ENUM_ECODE_BUF_FULL";
						break;
					case Errors.errWrongParam:
						error = "ENUM_ECODE_WRONG_PARAM";
						break;
					case Errors.errUnsuppCmd:
						error = "ENUM_ECODE_UNSUP_CMD";
						break;
					case Errors.errLink:
						error = "ENUM_ECODE_LINK";
						break;
					case Errors.errSpeedOvershoot:
						error = "ENUM_ECODE_SPEED_OVERSHOOT";
						break;
					case Errors.errEStopInt:
						error = "ENUM_ECODE_INTERNAL_ESTOP";
						break;
					case Errors.errHardLimit:
						error = "ENUM_ECODE_HARD_LIMIT";
						break;
					case Errors.errSoftLimit:
						error = "ENUM_ECODE_SOFT_LIMIT";
						break;
					case Errors.errEStopExt:
						error = "ENUM_ECODE_EXTERNAL_ESTOP";
						break;
					case Errors.errInvalidState:
						error = "ENUM_ECODE_INVALID_STATE";
						break;
					case Errors.errWorkProhibited:
						error = "ENUM_ECODE_WORK_PROHIBITED";
						break;
				}
				ecode = string.Format("ECODE_{0}_{1}", new object[]
				{
					S.eNumber,
					error
				});
			}
			else
				ecode = "";

			state = "";
			switch (S.Job)
			{
				case DevJobs.jobIdle:
					state = "Idle";
					// Reads exactly six axis entries, so AxisState must hold at least six.
					for (int i = 0; i < 6; i++)
					{
						switch (S.AxisState[i])
						{
							case AxisStates.axisJogging:
								state += "JOGGING ";
								break;
							case AxisStates.axisHomeing:
								state += "(homing) ";
								break;
							case AxisStates.axisIdle:
								state += "IDLE ";
								break;
							case AxisStates.axisProbing:
								state += "PROBING ";
								break;
							default:
								state += "UNKNOWN ";
								break;
						}
					}
					state += "| ";
					break;
				case DevJobs.jobMoving:
					state = "Moving";
					break;
				case DevJobs.jobPaused:
					state = "Paused";
					break;
				case DevJobs.jobEStop:
					state = "EStop";
					break;
			}

			thc = "";
			// Bits 0 to 6 of THCFlags each add one token; higher bits are ignored.
			if ((S.THCFlags & 1) != 0)
				thc += "THC_FLAG_0 ";
			if ((S.THCFlags & 2) != 0)
				thc += "THC_FLAG_1 ";
			if ((S.THCFlags & 4) != 0)
				thc += "THC_FLAG_2 ";
			if ((S.THCFlags & 8) != 0)
				thc += "THC_FLAG_3 ";
			if ((S.THCFlags & 16) != 0)
				thc += "THC_FLAG_4 ";
			if ((S.THCFlags & 32) != 0)
				thc += "HTFAIL_POWER ";
			if ((S.THCFlags & 64) != 0)
				thc += "PROBING ";

			m_sw.Write(string.Format("PACKET #{0} {1} Y:{2} ", new object[]
			{
				S.LastValidPacket,
				state,
				S.AxesActive
			}));
			for (int i = 0; i < S.Inputs.Length; i++)
			{
				m_sw.Write(string.Format("IN{0}:{1} ", new object[]
				{
					i,
					S.Inputs[i]
				}));
			}
			// The first X-line value is Position[2] plus the THC correction, and the raw
			// Position[2] follows in parentheses. A space is added before a non-negative
			// correction so it lines up with negative ones. Voltage, raw hex data and THC flags
			// appear only while THC is online.
			m_sw.WriteLine(string.Format("{0} {1} {2} X:{3:F5} {4:F5} {5:F5} ({6:F5}) Z:{7}{8:F5}{9} {10} T:{11:F5}", new object[]
			{
				S.TrajCount,
				S.TrajIndex,
				S.DevTime,
				S.Position[0],
				S.Position[1],
				S.Position[2] + S.THCCorrection,
				S.Position[2],
				(S.THCCorrection >= 0.0) ? " " : "",
				S.THCCorrection,
				S.THCOnline ? string.Concat(new string[]
				{
					" ",
					S.THCVoltage.ToString("F5"),
					" ",
					S.THCRawData.ToString("x4"),
					" ",
					thc
				}) : "",
				ecode,
				delay
			}));
		}
	}
}
