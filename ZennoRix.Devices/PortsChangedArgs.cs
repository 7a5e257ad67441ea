/*
 * Carries the change kind and the affected port names to PortsChanged subscribers, keeping the
 * very array passed in.
 */
using System;

namespace ZennoRix.Devices
{
	public class PortsChangedArgs : EventArgs
	{
		public PortsChangedArgs(EventType eventType, string[] serialPorts)
		{
			this.eventType = eventType;
			this.serialPorts = serialPorts;
		}

		public string[] SerialPorts => serialPorts;

		public EventType EventType => eventType;

		private readonly EventType eventType;

		private readonly string[] serialPorts;
	}
}
