// Stand-in for System.Management (WMI), which does not run under Mono: only what DiscoveryUartV2
// calls. The instance event watcher polls the serial port list at the query's WITHIN interval and
// raises EventArrived when it changes; the Win32_SerialPort searcher finds the port whose DeviceID
// the query names among the ports the system lists.
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
    }

    public class WqlEventQuery
    {
        public string QueryString { get; private set; }

        public WqlEventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly int intervalMs;
        private Timer timer;
        private string[] ports;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Match within = Regex.Match(query.QueryString, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            intervalMs = within.Success ? int.Parse(within.Groups[1].Value) * 1000 : 1000;
        }

        public void Start()
        {
            ports = SerialPort.GetPortNames();
            timer = new Timer(Poll, null, intervalMs, intervalMs);
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
        }

        private void Poll(object state)
        {
            string[] now = SerialPort.GetPortNames();
            if (now.SequenceEqual(ports)) return;
            ports = now;
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        public int Count { get; internal set; }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            Match id = Regex.Match(query, "DeviceID\\s*=\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            string port = id.Success ? Regex.Unescape(id.Groups[1].Value) : null;
            return new ManagementObjectCollection { Count = SerialPort.GetPortNames().Count(p => p == port) };
        }
    }
}
