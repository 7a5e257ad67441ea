/*
 * Tracks serial port names and raises the static PortsChanged event when Plug and Play devices
 * change. The static constructor stores the current port list and starts a WMI watcher on
 * Win32_PnPEntity instance events. Each event runs ScanPorts, which compares a fresh list with the
 * stored one under a lock, stores the new list and reports added or removed ports. CleanUp stops
 * the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace ZennoRix.Devices
{
	public class DiscoveryUartV2
	{
		public static event EventHandler<PortsChangedArgs> PortsChanged;

		private static void OnPortsChanged(object sender, object e)
		{
			EventHandler<PortsChangedArgs> handler = PortsChanged;
			handler?.Invoke(sender, (PortsChangedArgs)e);
		}

		public static void CleanUp()
		{
			watcher.Stop();
		}

		private static void StartWatcher()
		{
			try
			{
				// WITHIN 1 makes WMI poll for device changes every second; if creation fails the
				// exception is swallowed and no change events arrive.
				watcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceOperationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
				watcher.EventArrived += OnEventArrived;
				watcher.Start();
			}
			catch (ManagementException)
			{
			}
		}

		private static void OnEventArrived(object sender, object e)
		{
			ScanPorts(EventType.ConfigurationChanged);
		}

		private static bool CheckDeviceExists(string port)
		{
			// Backslashes and double quotes are escaped so the port name stays inside one WQL
			// string literal.
			string escapedPort = port.Replace("\\", "\\\\").Replace("\"", "\\\"");
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE DeviceID = \"" + escapedPort + "\""))
			using (ManagementObjectCollection found = searcher.Get())
				return found.Count > 0;
		}

		private static void ScanPorts(EventType eventType)
		{
			lock (syncRoot)
			{
				EventType changeType = EventType.ConfigurationChanged;
				string[] changedPorts = new string[0];
				string[] currentPorts = GetAvailableSerialPorts();
				if (eventType != EventType.ConfigurationChanged)
				{
					return;
				}
				// With an identical name list, only ports that also have a Win32_SerialPort entry
				// are kept, so a port whose WMI entry vanished counts as removed.
				if (serialPorts.SequenceEqual(currentPorts))
				{
					List<string> existingPorts = new List<string>();
					foreach (string port in currentPorts)
					{
						if (CheckDeviceExists(port))
						{
							existingPorts.Add(port);
						}
					}
					if (serialPorts.Count() < existingPorts.Count())
					{
						changeType = EventType.Insertion;
						changedPorts = existingPorts.Except(serialPorts).ToArray();
					}
					else if (serialPorts.Count() > existingPorts.Count())
					{
						changeType = EventType.Removal;
						changedPorts = serialPorts.Except(existingPorts).ToArray();
					}
					serialPorts = existingPorts.ToArray();
				}
				else
				{
					// Only the counts pick the kind: stored {COM1,COM3} and current
					// {COM1,COM3,COM4} give Insertion with {COM4}; equal counts leave
					// ConfigurationChanged with no ports.
					if (serialPorts.Count() < currentPorts.Count())
					{
						changeType = EventType.Insertion;
						changedPorts = currentPorts.Except(serialPorts).ToArray();
					}
					else if (serialPorts.Count() > currentPorts.Count())
					{
						changeType = EventType.Removal;
						changedPorts = serialPorts.Except(currentPorts).ToArray();
					}
					serialPorts = currentPorts;
				}
				// Raised on every scan, even with no difference, and inside the lock, so handlers
				// run while it is held.
				OnPortsChanged(null, new PortsChangedArgs(changeType, changedPorts));
			}
		}

		public static string[] GetAvailableSerialPorts()
		{
			return SerialPort.GetPortNames();
		}

		static DiscoveryUartV2()
		{
			serialPorts = GetAvailableSerialPorts();
			StartWatcher();
		}

		private static readonly object syncRoot = new object();

		private static string[] serialPorts;

		private static ManagementEventWatcher watcher;
	}
}
