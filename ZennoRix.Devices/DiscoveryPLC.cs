/*
 * Probes a PLC on a serial port by sending one ASCII request and turning the multi-line reply into
 * a device descriptor. Search clears the shared static _hwinfo, then ProbeDevice fills it with the
 * reply lines. IsPLCAlive reports which key lines are present, and GetNodeId and GetFlashVer read
 * the values after those keys. Flags returned by each step decide whether the next step runs, and
 * a failed probe makes Search return null. Request text and line keys come from a resource table
 * looked up by numeric id.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
    public class DiscoveryPLC : DiscoveryUART
    {
        /// <summary>
        /// Each step ORs its findings into one value, and Search tests single bits with a mask.
        /// </summary>
        [Flags]
        private enum DiscoveryFlags
        {
            NoError = 0,
            PortSettingsWrong = 1,               // UART autoconfig failed
            AppMatched = 2,
            FlashVerParsed = 4,
            DevIdPresent = 8,
            AppMatchError = 16,
            FlashVerPresent = 32,
            ExceptionThrown = 64,
            PortInUse = 128,                     // port is already in use by other process
            DeviceError = 256,
            PortError = 512                      // pn_id request have failed due to non-ascii error
        }

        /// <summary>
        /// Reply lines from the latest probe, shared by the static methods; Search resets it before
        /// each probe so a failed probe leaves no stale lines.
        /// </summary>
        private static string[] _hwinfo;

        /// <summary>
        /// Returns null only when the probe fails; otherwise it returns a descriptor, falling back
        /// to id 0 and FlashVer(0) when a key is missing or its value does not parse.
        /// </summary>
        public static UARTDevDescr Search(DevFamily family, string a_port_name)
        {
            FlashVer flashver = new FlashVer(0);
            UInt32 dev_id = 0;
            DiscoveryFlags dr;

            _hwinfo = new string[] {};
            dr = ProbeDevice(a_port_name);

            if ((dr & DiscoveryFlags.PortSettingsWrong) != 0)
                return null;

            if ((dr & DiscoveryFlags.PortInUse) != 0)
                return null;

            if ((dr & DiscoveryFlags.PortError) != 0)
                return null;

            if ((dr & DiscoveryFlags.DeviceError) != 0)
                return null;

            // dr is replaced here, so the probe flags are not carried into the parsing steps.
            dr = IsPLCAlive(_hwinfo);

            // GetNodeId clears DevIdPresent when the value is not exactly four bytes, and dev_id
            // then stays 0.
            if ((dr & DiscoveryFlags.DevIdPresent) != 0)
                dev_id = GetNodeId(_hwinfo, ref dr);

            if ((dr & DiscoveryFlags.FlashVerPresent) != 0)
                flashver = GetFlashVer(_hwinfo, ref dr);

            // The device type is the last byte from GetBytes, which is the most significant byte
            // on a little-endian machine: id 0x12345678 gives bytes 78 56 34 12, so the type is
            // 0x12.
            byte[] pn_code_as_bytes = BitConverter.GetBytes(dev_id);
            return new UARTDevDescr((DevTypes)(pn_code_as_bytes.Length == 4 ? pn_code_as_bytes[pn_code_as_bytes.Length - 1] : 0),
                                    DevMediaType.UART, flashver, dev_id, false, a_port_name, false);
        }

        private static DiscoveryFlags ProbeDevice(string port_name)
        {
            DiscoveryFlags discovery_result = DiscoveryFlags.NoError;
            RequestError err = RequestError.Ok;
            // One request at 19200 baud with a 500 timeout; any error or empty reply counts as
            // PortError.
            string result = SyncASCIIRequest(port_name, 19200, 500, GetResourceString(850), out err);

            if (err != RequestError.Ok)
            {
                discovery_result |= DiscoveryFlags.PortError;
                return discovery_result;
            }

            if (string.IsNullOrEmpty(result))
            {
                discovery_result |= DiscoveryFlags.PortError;
                return discovery_result;
            }

            // Splitting uses the host's newline sequence and drops empty entries, so a reply with
            // other line endings stays a single line.
            _hwinfo = result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            return discovery_result;
        }

        /// <summary>
        /// Writes a request, waits 150 ms, reads with a 500 timeout and compares the whole reply
        /// with the expected text. On a match the flags are replaced by AppMatched alone.
        /// Exceptions are swallowed, and the result is then false.
        /// </summary>
        private static bool IsDeviceIsConnected(string port_name, out DiscoveryFlags discovery_result)
        {
            bool isconnected = false;

            discovery_result = DiscoveryFlags.NoError;

            SerialPort port = null;
            RequestError err = RequestError.Ok;
            try
            {
                port = OpenPort(port_name, 19200, out err);
                
                if (err == RequestError.Busy)
                {
                    discovery_result |= DiscoveryFlags.PortInUse;
                    return false;
                }

                WriteToPort(port, GetResourceString(786), out err);
                if (err != RequestError.Ok)
                    discovery_result |= DiscoveryFlags.PortInUse;
                Thread.Sleep(150);
                char[] answ = ReadCharsFromPort(port, 500, out err);

                if (err == RequestError.Ok)
                {
                    if ((answ != null) && (answ.Length > 0))
                    {
                        if (new string(answ).Equals(GetResourceString(814)))
                        {
                            isconnected = true;
                            discovery_result = DiscoveryFlags.AppMatched;
                        }
                        else
                            discovery_result |= DiscoveryFlags.AppMatchError;
                    }
                    else
                        discovery_result |= DiscoveryFlags.PortSettingsWrong;
                }
                else
                    discovery_result |= DiscoveryFlags.PortSettingsWrong;
            }
            catch (Exception)
            {
                err = RequestError.ExceptionThrown;
            }
            finally
            {
                ClosePort(port);
            }
            return isconnected;
        }

        private static DiscoveryFlags IsPLCAlive(string[] info)
        {
            DiscoveryFlags discovery_result = DiscoveryFlags.NoError;

            try
            {
                // Whitespace-only lines are dropped from a local copy, so _hwinfo itself keeps
                // them.
                info = info.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();

                if ((info != null) && (info.Length > 0))
                {
                    // Keys are matched only at the start of a line here, while the parsers find
                    // their line with Contains.
                    if (info.Any(line => line.StartsWith(GetResourceString(860))))
                        discovery_result |= DiscoveryFlags.DevIdPresent;

                    if (info.Any(line => line.StartsWith(GetResourceString(878))))
                        discovery_result |= DiscoveryFlags.FlashVerPresent;
                }
            }
            catch (Exception)
            {
                discovery_result |= DiscoveryFlags.ExceptionThrown;
            }

            return discovery_result;
        }

        private static UInt32 GetNodeId(string[] info, ref DiscoveryFlags discovery_result)
        {
            UInt32 dev_id = 0;

            if ((info != null) && (info.Length > 0))
            {
                string node_id_key = GetResourceString(860);
                // Takes the first line containing the key, cuts off as many characters as the key
                // has and removes every occurrence of the string with id 872.
                string pn_code = info.First(line => line.Contains(GetResourceString(860))).Substring(node_id_key.Length).Replace(GetResourceString(872), string.Empty);

                if ((pn_code != null) && (pn_code.Length > 0))
                {
                    byte[] pn_code_as_hex = StringToByteArray(pn_code);
                    // Reversing makes the first byte from StringToByteArray the most significant
                    // byte when ToUInt32 reads the array on a little-endian machine.
                    Array.Reverse(pn_code_as_hex);

                    // Any other length falls through, clears DevIdPresent and returns 0.
                    if (pn_code_as_hex.Length == 4)
                    {
                        discovery_result |= DiscoveryFlags.DevIdPresent;
                        return BitConverter.ToUInt32(pn_code_as_hex, 0);
                    }
                }
            }

            discovery_result &= ~DiscoveryFlags.DevIdPresent;
            return dev_id;
        }

        private static FlashVer GetFlashVer(string[] info, ref DiscoveryFlags discovery_result)
        {
            FlashVer flashver = new FlashVer(0);

            if ((info != null) && (info.Length > 0))
            {
                string flash_ver_key = GetResourceString(878);
                string flash_ver_string = info.First(line => line.Contains(GetResourceString(878))).Substring(flash_ver_key.Length).Replace(GetResourceString(872), string.Empty);

                if ((flash_ver_string != null) && (flash_ver_string.Length > 0))
                {
                    // Assigns rather than ORs, so any other bits the caller passed in are dropped.
                    discovery_result = DiscoveryFlags.FlashVerParsed | DiscoveryFlags.FlashVerPresent;
                    return new FlashVer(flash_ver_string);
                }
            }

            discovery_result &= ~DiscoveryFlags.FlashVerPresent;
            return flashver;
        }

        /// <summary>
        /// The table entry is cast to string, and every request text and line key goes through this
        /// lookup.
        /// </summary>
        internal static string GetResourceString(int id)
        {
            return (string)ResourceManagerHost.DeviceNameTable.GetString(id);
        }
    }
}
