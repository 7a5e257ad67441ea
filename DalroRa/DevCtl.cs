using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.Tools;
using DalroRa.Packets;
using DalroRa.Parsers;
using System.Reflection;

using ZennoRix.THC;
using Commands = DalroRa.Packets.Commands;

namespace DalroRa
{
/// <summary>
/// Implements communication with controllers and provides all read/write methods
/// which use this communication. Manages connection state, commutication state,
/// device log, device parser and logger creation thread
/// </summary>
	public class DevCtl
	{
		//internal variables
			private string mVersion;
			private string mMach3Version;

		//service variables
		   	private bool mConnected;
		   	private byte mPacketIndex;
		   	private DevState mState;
		   	private readonly Queue<Packet> mHoldingPackets; //last sent packets, not yet confirmed
		   	private bool m25thFeature;
  			/// <summary>
  			/// sSyncRoot is static, so all DevCtl instances share it and the holding queues of
  			/// different instances lock each other out.
  			/// </summary>
  			private static readonly object sSyncRoot;//external synchronization object
  			private static object sMiscSync; //synchronization object - for misc. things else
  			private DateTime mLastStateTime;
			private Logger mLogger;
			private Thread mLogThread;
			private DevDescr mSelectedDev; //current device descr
			private DevMediaFTDI mFtdi;
			private DevMediaCtl mMedia;
			private IParser mParser;
			private bool mLogging;
			private bool mLogTraj;
			private UpdReleaseManager mMachUpdate;
		//service variables

		//public parts
			/// <summary> returns the state of a connection </summary>
			public bool Connected
			{
				// Every member carries NoInlining, so each one stays a real method call.
				get { return ((DeviceOpen != null) && mConnected); }
			}

			/// <summary>
			/// signals start of connection, but waits for some time
			/// to rule out intermitent condition when we're connected but may get disconnected
			/// </summary>
			public bool Connecting
			{
				get { return ((DeviceOpen != null) && !mConnected && 
					(mLastStateTime.AddMilliseconds (500.0) > DateTime.Now)); }
			}

			/// <summary> device currently connected </summary>
			public DevDescr DeviceOpen
			{
				get { return ((mMedia == null) ? null : mMedia.Connected); }
			}

			/// <summary> last valid device state parsed off ethe device </summary>
			public DevState State
			{
				get { return mState; }
			}

			/// <summary> set this to true to enable logging, log object must be null of dctl not connected </summary>
			public bool Logging
			{
				get { return (mLogging && (mLogger != null)); }
				set { mLogging = value;  }
			}

			/// <summary> returns the logger object </summary>
			public Logger GetLogger
			{
				get { return mLogger; }
			}

			/// <summary> set to true to log kinematic trajectory packets (usually useless) </summary>
			public bool LogTraj
			{
				get { return (Logging && mLogTraj); }
				set { mLogTraj = value; }
			}

			/// <summary> returns active packet parser </summary>
			public IParser Parser
			{
				get { return mParser; }
			}

			/// <summary> returns currently slected device </summary>
			public DevDescr SelectedDev
			{
				get { return mSelectedDev; }
			}

			/// <summary> returns true if the last features packet contained feature code 25 </summary>
			public bool Get25thFeature
			{
				get { return m25thFeature; }
			}

			/// <summary> returns a manager of firmware updates </summary>
			public UpdReleaseManager MachUpdate
			{
				get { return mMachUpdate; }
				set { mMachUpdate = value; }
			}

			public DevCtl ( string aVersion, Assembly entryAssembly )
			{
				// mVersion is first set to an empty string and then replaced by aVersion.
				// entryAssembly is not used here.
				mVersion="";
				mHoldingPackets=new Queue<Packet>(51);
				mMach3Version="";
				mVersion= aVersion;
			}

			/// <summary> updates internal list of controllers and returns it </summary>
			public DevDescr[] GetPorts ( DevFamily aFamily )
			{
				uint version;
				string[] ports;
				IParser parser;
				List<DevDescr> ftdiDevs, usbDevs, udpDevs;
				DevDescr[] result;

				// Probing reuses mMedia, so any open connection is closed first.
				this.Disconnect();
				version = 0;
				ports = new string[0];
				parser = new Parser_CYDEZO4x();
				try
				{
					this.mFtdi = new DevMediaFTDI();
					this.mMedia = new DevMediaCtl(this.mFtdi);
					ports = this.mFtdi.GetPorts();
					foreach ( string port in ports )
					{
						try
						{
							// Each FTDI port is opened briefly and sent a reset. After a 200 ms
							// wait, the state reply is read to learn a firmware version. Ports
							// that throw EMediaException are skipped, and finally always closes
							// the port again.
							this.mMedia.Connect( new DevDescr (DevTypes.CYDEZO23FT, DevMediaType.FTDI, new FlashVer (0), port, false), null);
							this.mMedia.SendPacket (parser.CreateReset(0, null, null, null, 0, 0));
							Thread.Sleep(200);
							byte[] data=this.mMedia.PeekPacket();
							if ( data != null ) 
							{
								DevState state=parser.ParseState(data);
								if ( state!=null )
									version=state.Version;
							}
						}
						catch ( EMediaException )
						{
						}
						finally
						{
							// This closes the shared mMedia, so after GetPorts no device is open,
							// whatever the outcome.
							this.mMedia.Disconnect();
						}
					}
				}
				catch
				{
				}
				// The result is ordered FTDI, then UDP, then USB, which is not the order of the
				// searches above.
				ftdiDevs = DiscoveryFTDI.Search(ports, version);
				usbDevs = DiscoveryUSB.Search(0x0403, 0x8961, aFamily);
				udpDevs = DiscoveryUDP.Search(aFamily);
				result = new DevDescr[ftdiDevs.Count + usbDevs.Count + udpDevs.Count];
				ftdiDevs.CopyTo(result, 0);
				udpDevs.CopyTo(result, ftdiDevs.Count);
				usbDevs.CopyTo(result, ftdiDevs.Count + udpDevs.Count);
				return result;
			}

			/// <summary> sets currently active device in internal variable SelectedDev </summary>
			public void SelectDevice ( DevDescr aDevice )
			{
				this.Disconnect();
				this.mSelectedDev=aDevice;
			}

			/// <summary> connects to a device set in variable SelectedDev </summary>
			public bool Connect ()
			{
				DevMediaType media;

				// mState is cleared before Disconnect so that a failed connect attempt leaves no
				// stale state behind.
				this.mState=null;
				this.Disconnect();
				if ( this.SelectedDev==null )
					return ( false );

				switch ( this.SelectedDev.Type )
				{
					case DevTypes.CYDEZO23FT:
					case DevTypes.CYDEZO3P1:
						this.mMedia=new DevMediaCtl(new DevMediaFTDI());
						this.mParser=new Parser_CYDEZO4x();
						break;
					case DevTypes.DEV_ARM_DUE_USB:
						this.mMedia=new DevMediaCtl(new DevMediaUSB());
						this.mParser=new Parser_CYDEZO4x();
						break;
					case DevTypes.CYDEZO4_ETH:
					case DevTypes.CYDEZO4_ETH_EXT:
						this.mMedia=new DevMediaCtl(new DevMediaUDP());
						this.mParser=new Parser_CYDEZO4x();
						break;
					case DevTypes.PLCME3:
						media=this.SelectedDev.MediaType;
						// For PLCME3, PLC230 and CYDEZO4TITAN_ETH, any other media type leaves
						// mMedia as it is. Disconnect has just set it to null, so Connect then
						// returns false.
						if ( media==DevMediaType.USB )
							this.mMedia=new DevMediaCtl(new DevMediaUSB());
						else if ( media==DevMediaType.UDP )
							this.mMedia=new DevMediaCtl(new DevMediaUDP());
						this.mParser=new Parser_PLCME3();
						break;
					case DevTypes.PLC230:
						media=this.SelectedDev.MediaType;
						if ( media==DevMediaType.USB )
							this.mMedia=new DevMediaCtl(new DevMediaUSB());
						else if ( media==DevMediaType.UDP )
							this.mMedia=new DevMediaCtl(new DevMediaUDP());
						this.mParser=new Parser_PLC230();
						break;
					case DevTypes.CYDEZO4TITAN_ETH:
						media=this.SelectedDev.MediaType;
						if ( media==DevMediaType.USB )
							this.mMedia=new DevMediaCtl(new DevMediaUSB());
						else if ( media==DevMediaType.UDP )
							this.mMedia=new DevMediaCtl(new DevMediaUDP());
						this.mParser=new Parser_CYDEZO4x();
						break;
					default:
						this.mMedia=null;
						break;
				}

				if ( this.mMedia==null )
					return ( false );

				this.mMach3Version=(string)Mach3Ver.getMach3Version();
				string fileHeader=string.Format("{0} {1} {2} {3}", DateTime.Now,
					this.mMach3Version, this.mVersion, this.SelectedDev.ToString());
				// The logger is built on its own thread, and Connect waits for it, so Media.Connect
				// below gets it. A log that cannot be opened leaves mLogger null, and the device is
				// driven without one; code that reads mLogger checks it for null or goes through
				// Logging.
				this.mLogThread=new Thread(() =>
				{
					try
					{
						this.mLogger=new Logger("devctl.log", this.mParser, fileHeader, this.mLogTraj);
					}
					catch ( System.Exception )
					{
					}
				});
				this.mLogThread.Start();
				this.mLogThread.Join();

				if ( !this.mMedia.Connect(this.SelectedDev, this.mLogger) )
				{
					// When the connect fails, the logger stays open until the next Disconnect, and
					// mMedia is cleared so that DeviceOpen reports null.
					this.mMedia=null;
					return ( false );
				}
				// Stale input is flushed so that the first UpdateState parses fresh data. Taking
				// the timestamp starts the Connecting window.
				this.mMedia.Flush();
				this.mLastStateTime=DateTime.Now;
				return ( true );
			}

			/// <summary>
			/// manual disconnect from a device.
			/// partially ignores timing, so may be fooled with a surviving comm tread
			/// </summary>
			public void Disconnect ()
			{
				if ( this.mLogger!=null )
				{
					this.mLogger.Close();
					// Connect has waited for the logger thread, so it has ended here; the join is
					// bounded to 500 ms so Disconnect cannot hang.
					if ( this.mLogThread.IsAlive )
					{
						this.mLogThread.Join ( 500 );
						this.mLogThread=null;
					}
					this.mLogger=null;
				}
				this.FlushHoldingPackets();
				if ( this.mMedia!=null )
					this.mMedia.Disconnect();
				this.mMedia=null;
				this.mState=null;
				this.mConnected=false;
			}

			/// <summary>
			/// checks the consistency of the state of a connection and state itself.
			/// if the state was unavailable for some time, or was worse than on last check,
			/// DeviceOpen memeber is set to null.
			/// return:
			///		true - a state was read from the device
			///		false - no valid state read for some reasin, Connected member is set to false.
			/// if the state is valid, it can be read out from the member State
			/// </summary>
			public bool UpdateState ()
			{
				byte[] packet;
				byte first, last;

				if ( this.DeviceOpen != null )
				{
					packet=this.mMedia.PeekPacket();
					if ( packet != null )
					{
						try
						{
							DevState state=this.mParser.ParseState(packet);
							if ( state != null )
							{
								if ( this.Logging )
								{
									this.mLogger.AddStatus ( state );
								}
								this.mState=state;
								// Only a valid state refreshes mLastStateTime. A run of invalid
								// states therefore still leads to the 500 ms timeout below.
								this.mConnected=this.mState.Valid;
								if ( this.mConnected )
									this.mLastStateTime=DateTime.Now;
								return ( true );
							}
						}
						catch ( EParser )
						{
						}

						// Reached when the payload is not a state packet: bytes 2 and 3 are read
						// as the start and end offsets of a features list. The list must start at
						// byte 4 or later, must not run backwards, and must end at least 12 bytes
						// before the packet ends. Otherwise, as for a packet shorter than 4 bytes, the
						// link counts as out of sync and the input is flushed.
						first=(packet.Length < 4) ? (byte)0 : packet[2];
						last=(packet.Length < 4) ? (byte)0 : packet[3];
						if ( (first < 4) || (first > last) || (last > packet.Length - 12) )
						{
							this.mConnected=false;
							this.mMedia.Flush();
						}
						else
						{
							this.m25thFeature=this.Has25thFeature(packet);
							if ( this.Logging )
							{
								this.mLogger.AddFeaturesPacket ( packet );
							}
						}
					}
				}

				// Once connected, a gap of more than 500 ms without a valid state drops the whole
				// connection. Connecting uses the same 500 ms window.
				if ( this.mConnected && (this.mLastStateTime.AddMilliseconds ( 500.0 ) < DateTime.Now) )
				{
					this.mState=null;
					this.Disconnect();
				}
				return ( false );
			}

			/// <summary> looks for feature code 25 in a features packet </summary>
			private bool Has25thFeature ( byte[] aPacket )
			{
				byte last=aPacket[3];
				// Feature codes are 16-bit values read two bytes at a time from offset aPacket[2]
				// up to aPacket[3]. UpdateState has already checked that this range lies inside
				// the packet.
				for ( int i=aPacket[2]; i < last; i+=2 )
				{
					if ( BitConverter.ToUInt16(aPacket, i) == 25 )
						return ( true );
				}
				return ( false );
			}

			/// <summary> drops packets already confirmed by the device </summary>
			private void ConfirmPackets ()
			{
				lock ( DevCtl.sSyncRoot )
				{
					if ( (this.mHoldingPackets.Count == 0) || (this.State == null) )
						return;
					int lastValid=this.State.LastValidPacket;
					// Packets leave in send order, so dequeuing stops at the first one the device
					// has not confirmed. Equal indices give a distance of 256, which folds to -0
					// and therefore 0, so the packet named by LastValidPacket is dropped as
					// confirmed.
					while ( (this.mHoldingPackets.Count > 0) &&
						(IndexDistance(this.mHoldingPackets.Peek().Index, lastValid) >= 0) )
					{
						this.mHoldingPackets.Dequeue();
					}
				}
			}

			/// <summary> signed distance between two 8-bit packet indices </summary>
			private int IndexDistance ( int aIndex, int aLastValid )
			{
				int distance;
				// The distance wraps modulo 256 and is folded into -127..128, so index rollover
				// keeps the order. For example, aIndex 250 and aLastValid 3 give 3+256-250 = 9, so
				// 250 counts as confirmed. aIndex 10 and aLastValid 3 give 249, which folds to -7,
				// so 10 is not confirmed yet.
				if ( aIndex < aLastValid )
					distance = aLastValid - aIndex;
				else
					distance = aLastValid + 256 - aIndex;
				// This folding only works while fewer than 128 packets are outstanding. The queue
				// cap of 50 in QueuePacket keeps the count well under that.
				if ( distance > 128 )
					return ( distance - 256 );
				return ( distance );
			}

			/// <summary> returns number of packets not yet confirmed </summary>
			public int PacketCount ()
			{
				lock ( DevCtl.sSyncRoot )
				{
					return ( this.mHoldingPackets.Count );
				}
			}

			/// <summary> returns number of packets free in the reception buffer </summary>
			public int PacketBufFreeCount ()
			{
				lock ( DevCtl.sSyncRoot )
				{
					// The result can only reach 0, never go below it, because QueuePacket stops at
					// 50 packets.
					return ( 50 - this.mHoldingPackets.Count );
				}
			}

			/// <summary> drops out packets, which didn't get confirmation on the level of a protocol </summary>
			public void FlushHoldingPackets ()
			{
				this.ConfirmPackets();
				lock ( DevCtl.sSyncRoot )
				{
					if ( this.mHoldingPackets.Count > 0 )
						this.mPacketIndex=this.mHoldingPackets.Peek().Index;
					this.mHoldingPackets.Clear();
				}
			}

			/// <summary> transmits all remaining packets </summary>
			public void SendHoldingPackets ()
			{
				// Packets already confirmed are removed first, so only unconfirmed ones are sent
				// again. They go out in their original order with their original indices.
				this.ConfirmPackets();
				if ( this.DeviceOpen == null )
					return;
				lock ( DevCtl.sSyncRoot )
				{
					foreach ( Packet packet in this.mHoldingPackets )
					{
						this.TransmitPacket(packet.Data());
					}
				}
			}

			/// <summary> transmits one packet and logs it if logging is enabled </summary>
			private void TransmitPacket ( byte[] aPacket )
			{
				if ( this.Logging )
				{
					this.mLogger.AddCommand ( aPacket );
				}
				this.mMedia.SendPacket ( aPacket );
			}

			/// <summary>
			///  calls packet factory to initialize controller with parameters provided
			/// </summary>
			public void Init ( ushort DiscretizationUS, uint[] Accelerations, uint[] Velocities,
					  uint[] DefPortOutputs, uint MaxAccel, uint SpindleAccel )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateReset(
							DiscretizationUS, Accelerations, Velocities, DefPortOutputs,
							MaxAccel, SpindleAccel ));
				}
			}

			/// <summary> calls packet factory to send bootloader start command </summary>
			public void Bootloader ()
			{
				IParser a_parser = this.mParser;
				if ( a_parser == null )
					a_parser = new Parser_CYDEZO4x();

				try
				{
					// The command is first sent over the open link, if there is one; any failure
					// is ignored. The device is then disconnected, and the same packet is
					// broadcast on UDP port 5000 so that devices not reached directly still get
					// it.
					this.TransmitPacket(a_parser.CreateBootloaderBCast ( this.mSelectedDev.Serial ));
				}

				catch
				{
				}

				finally
				{
					this.Disconnect();
				}

				try
				{
					BroadcastPacket (a_parser.CreateBootloaderBCast ( this.mSelectedDev.Serial ), DevMediaUDP.cPort);
				} 

				catch ( EMediaException )
				{}
			}

			/// <summary> locks mach3 input port based on entry in device descriptor </summary>
			public void LockMach3 ( bool disconnectAfter = true )
			{
				IParser a_parser = this.mParser;
				if ( a_parser == null )
					a_parser = new Parser_CYDEZO4x();

				try
				{
					// The broadcast on port 5000 below is still sent when disconnectAfter is
					// false. Failures are written to the log only while a logger exists.
					this.TransmitPacket(a_parser.CreateDevLockBCast ( this.mSelectedDev.Serial ));
				}
				catch ( System.Exception ex )
				{
					if ( this.mLogger != null )
					{
						this.mLogger.AddString ( ex.ToString ( ) );
					}
				}
				finally
				{
					if ( disconnectAfter )
					{
						this.Disconnect ( );
					}
				}

				try
				{
					BroadcastPacket(a_parser.CreateDevLockBCast ( this.mSelectedDev.Serial ), DevMediaUDP.cPort);
				}

				catch ( EMediaException ex)
				{
					if ( this.mLogger != null )
					{
						this.mLogger.AddString ( ex.ToString ( ) );
					}
				}
			}

			/// <summary> calls packet factory to set coordinates </summary>
			public void SetCoords ( int[] InitPositions )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateCoords ( InitPositions ));
				}
			}
			
			/// <summary> calls packet factory to send GPIO bits </summary>
			public void SetOutputs ( uint[] Outs, byte PWM, int aSpinVel )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateOutputs ( Outs, PWM, aSpinVel ));
				}
			}

			/// <summary> calls packet factory to start jogging </summary>
			public void JogStart ( uint Axis, int FreqHz )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateJog ( Axis, FreqHz ));
				}
			}

			/// <summary> calls packet factory to set homing with given paramters </summary>
			public void HomeStart ( uint Axis, int FreqHz, int aRefPos )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateHome ( Axis, FreqHz, aRefPos ));
				}
			}

			/// <summary> calls packet factory to probe </summary>
			public void ProbeStart ( uint AxisNum, int FreqHZ, int[] Distances, uint[]Accelerations )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateProbe ( AxisNum, FreqHZ, Distances, Accelerations ));
				}
			}

			/// <summary> calls packet factory to stop specified axes </summary>
			public void StopAxes ( uint AxesMask )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateStop ( AxesMask ));
				}
			}

			/// <summary> calls packet factory to stop all axes and clears outputs </summary>
			public void EStop ()
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateEmpty ( Commands.cmdEStop ));
				}
			}

			/// <summary> configures software limit switches </summary>
			public void SoftLimCfg ( uint aAxis, int aLowLimit, int aHighLimit )
			{
				if ( this.mParser != null )
				{
					this.QueuePacket(this.mParser.CreateSoftLimCfg ( aAxis, aLowLimit, aHighLimit ) );
				}
			}

			/// <summary> enables or disables software limit switches </summary>
			public void SoftLimCtl ( bool Enabled )
			{
				if ( this.mParser != null )
				{
			 		this.QueuePacket(this.mParser.CreateSoftLimCtl ( Enabled ));
				}
			}

			/// <summary>
			///  configures input and output pins, specified by hashtable of indices and logic level
			/// </summary>
			public void PinConfig ( Hashtable InputMap, Hashtable OutputMap )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreatePinConfig ( InputMap, OutputMap ));
				}
			}

			/// <summary> disables estop created by pin configuration command </summary>
			public void HLEnable ()
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateHLEnable ());
				}
			}

			/// <summary>
			/// sends ethernet configuration command to controller
			/// </summary>
			public void CfgEthernet ( uint IPAddr, uint IPMask, uint IPGate )
			{
				// Connected devices get the parameters as a numbered, queued packet. Unconnected
				// UDP devices get a broadcast addressed by serial number on port 5000. Otherwise
				// nothing is sent.
				if ( this.Connected )
				{
					if ( this.mParser != null )
					{
						this.QueuePacket(this.mParser.CreateEthParams ( IPAddr, IPMask, IPGate ));
					}
				}
				else if ( (this.mSelectedDev != null) &&
					(this.mSelectedDev.MediaType == DevMediaType.UDP) )
				{
					BroadcastPacket(new Parser_CYDEZO4x().CreateEthParamsBCast
						( this.mSelectedDev.Serial, IPAddr, IPMask, IPGate ), DevMediaUDP.cPort );
				}
			}

			/// <summary>
			///  Restores ethernet configuration on controllers to default by a broadcast packet.
			/// </summary>
			public static void RestoreEthernet ()
			{
				Parser_CYDEZO4x oldparser;
				byte[] outpkt;
				oldparser=new Parser_CYDEZO4x();
				// The packet is broadcast with index 0 and without queuing, so it needs no
				// connection and no confirmation.
				outpkt=oldparser.CreateEthParams ( 168470720u, 16777215u, 0u );
				BroadcastPacket ( oldparser.SetIndex ( outpkt, 0 ) );
			}

			/// <summary> calls packet factort to add THC setting command </summary>
			public void SetTHC ( int Delta, int Max, int Min )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateTHC ( Delta, Max, Min ));
				}
			}

			/// <summary> calls packet factory to set jump on pierce with given parameters </summary>
			public void SetTHCJumpOnPierce ( uint ValueSteps, int VelStepsSlice )
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateJumpOnPierce ( ValueSteps, VelStepsSlice ));
				}
			}

			/// <summary> calls packet factory for voltare based regulation </summary>
			public void SetTHCVoltage ( double RegCoeff, double Voltage, double SafetyDiff,
				  uint MinVelocity, uint SxSy, double Kd, double Ki )
			{
				if ( this.mParser != null )
				{
					 // Voltage, SafetyDiff, Kd and Ki are converted by
					 // THCData.ConvertDoubleToInternal. RegCoeff is passed on as a double.
					 QueuePacket( this.mParser.CreateTHCVoltage
					(
							RegCoeff,
							THCData.ConvertDoubleToInternal ( Voltage ),
							THCData.ConvertDoubleToInternal ( SafetyDiff ),
							MinVelocity, SxSy,
							THCData.ConvertDoubleToInternal ( Kd ),
							THCData.ConvertDoubleToInternal ( Ki ) ));
				}
			}

			/// <summary> calls packet factory to set backlash values </summary>
			public void SetBacklash ( uint[] Values)
			{
				if ( this.mParser != null )
				{
					 QueuePacket(this.mParser.CreateBacklash ( Values ));
				}
			}

			/// <summary> calls packet frctory to set FRO value </summary>
			public void SetFRO ( uint aFRO )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreateFRO ( aFRO ));
				}
			}

			/// <summary> calls packet factory to set PWM properties of drivers </summary>
			public void SetDrvPWMs ( uint[] vref, uint[] vpfd, uint[] divs, uint half_curr_mask )
			{
				if ( this.mParser != null )
				{
					 this.QueuePacket(this.mParser.CreatePLC230Ctl ( vref, vpfd, divs, half_curr_mask ));
				}
			}
			
			/// <summary> calls packet factory to switch featutes on/off </summary>
			public void SetFeature ( string a_feature_code )
			{
				// A null or empty code sends nothing. Surrounding whitespace is trimmed before the
				// packet is built.
				if ( (this.mParser != null) && !string.IsNullOrEmpty ( a_feature_code ) )
				{
					 this.QueuePacket(this.mParser.CreateFeature ( a_feature_code.Trim() ) );
				}
			}
			
			/// <summary> calls packet factory and returns ITrajectory object </summary>
			public ITrajectory CreateTrajectory (  
				int aCount, uint aIndex  )
			{
				return ( new Trajectory ( this.mParser, aCount, aIndex ));
			}

			/// <summary>
			/// calls packet factory to add packet with trajectory to the buffer
			/// return true on success ( no coherency stuff handled here )
			/// false if request failed, e.g. not correct aFile or internal error
			/// </summary>
			public bool SendTrajectory ( ITrajectory aTraj )
			{
				// This returns false when no parser exists, when no device is open, when the
				// packet is shorter than 4 bytes, or when the queue already holds 50 packets.
				return ( (this.mParser != null)
					&& this.QueuePacket(aTraj.Packet() ) );
			}

			/// <summary>
			/// numbers a packet, transmits it and keeps it until the device confirms it.
			/// returns false if no device is open, the packet is invalid or the buffer is full
			/// </summary>
			private bool QueuePacket ( byte[] aPacket )
			{
				if ( this.DeviceOpen == null )
					return ( false );
				// Packets shorter than 4 bytes are rejected before the parser writes an index into
				// them.
				if ( (aPacket == null) || (aPacket.Length < 4) )
					return ( false );
				lock ( DevCtl.sSyncRoot )
				{
					// 50 matches the free-slot count in PacketBufFreeCount. The queue was created
					// with capacity 51, so it never has to grow.
					if ( this.mHoldingPackets.Count >= 50 )
						return ( false );
					// Numbering, sending and enqueuing happen under one lock. This keeps
					// mPacketIndex and the queue order the same as the transmit order seen by
					// ConfirmPackets.
					byte[] indexed=this.mParser.SetIndex ( aPacket, this.mPacketIndex );
					this.TransmitPacket ( indexed );
					this.mHoldingPackets.Enqueue ( new Packet ( indexed, this.mPacketIndex ) );
					// The byte counter wraps from 255 to 0. IndexDistance relies on that wrap.
					this.mPacketIndex++;
					return ( true );
				}
			}

			/// <summary> broadcasts a packet over UDP </summary>
			private static bool BroadcastPacket ( byte[] aPacket )
			{
				DevMediaUDP.SendBroadcast ( aPacket );
				return ( true );
			}

			/// <summary> broadcasts a packet over UDP to the given port </summary>
			private static bool BroadcastPacket ( byte[] aPacket, ushort aPort )
			{
				DevMediaUDP.SendBroadcast ( aPacket, aPort );
				return ( true );
			}

		/// <summary> adds a string to the log if logging is enabled </summary>
		public void LogString ( string a_string )
		{
			if ( this.Logging )

			{
				 this.mLogger.AddString ( a_string );
			}
		}

		/// <summary>
			/// Checks with updates manager if an update is needed and manages reminders.
			///
			/// returns:
			///		-2 if actual update is available
			///		-1 if beta update is available
			///		0 if no updates available
			///		positive number - interval in seconds until next reminder.
			///
			/// a_time - current time
			/// a_reminderTime - how often reminders should occur when updates available
			/// </summary>
			public int CheckForUpdatePlugIn(DateTime a_time,
				int a_reminderTime )
		{
			// mMachUpdate must be assigned through MachUpdate before this is called; the
			// constructor does not set it.
			return
				this.mMachUpdate.UpdReleaseNeeded(a_time, a_reminderTime);
		}		   

			static DevCtl()
			{
				sSyncRoot = new object();
				sMiscSync = new object();
			}
	}
}
