// Stands in for the KNX Falcon SDK (Knx.Falcon, Knx.Falcon.Configuration, Knx.Falcon.Discovery,
// Knx.Falcon.Sdk) and for the KNX bus behind it: one process-wide table of group values is the bus.
// Only the members KNXEIB calls.
using System;
using System.Collections.Generic;
using Knx.Falcon.Configuration;

namespace Knx.Falcon
{
    public enum BusConnectionState { Closed, Connected, MediumFailure }
    public enum GroupEventType { ValueRead, ValueResponse, ValueWrite }
    public enum MessagePriority { System, High, Alarm, Low }

    // A group address "main/middle/sub".
    public sealed class GroupAddress
    {
        readonly int main, middle, sub;
        GroupAddress(int main, int middle, int sub) { this.main = main; this.middle = middle; this.sub = sub; }

        public static GroupAddress Parse(string text)
        {
            string[] p = text.Split('/');
            if (p.Length != 3) throw new FormatException("group address: " + text);
            return new GroupAddress(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
        }

        public override string ToString() => main + "/" + middle + "/" + sub;
    }

    // A group value: the bytes as sent on the bus (big-endian), or one byte of up to 8 bits.
    public sealed class GroupValue
    {
        public GroupValue(byte[] value) { Value = value; SizeInBit = value.Length * 8; }
        public GroupValue(byte value, int sizeInBit) { Value = new[] { value }; SizeInBit = sizeInBit; }

        public byte[] Value { get; }
        public int SizeInBit { get; }
        public object TypedValue => SizeInBit <= 8 ? Value[0] : Value;
        internal GroupValue Copy() => SizeInBit <= 8 ? new GroupValue(Value[0], SizeInBit) : new GroupValue((byte[])Value.Clone());
    }

    public sealed class GroupEventArgs : EventArgs
    {
        internal GroupEventArgs(GroupAddress destination, GroupValue value, GroupEventType type)
        {
            DestinationAddress = destination; Value = value; EventType = type;
        }
        public GroupAddress DestinationAddress { get; }
        public GroupValue Value { get; }
        public GroupEventType EventType { get; }
    }
}

namespace Knx.Falcon.Configuration
{
    // Keeps the connection string ("Type=IpTunneling;HostAddress=...;..."); KnxBus.Connect judges it.
    public sealed class ConnectorParameters
    {
        public string ConnectionString { get; private set; }
        public static ConnectorParameters FromConnectionString(string text) => new ConnectorParameters { ConnectionString = text ?? "" };

        internal string Get(string key)
        {
            foreach (string part in ConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim();
            }
            return "";
        }
    }
}

namespace Knx.Falcon.Discovery
{
    public sealed class UsbDeviceInfo
    {
        public string ToConnectionString() => "Type=Usb";
    }

    public static class UsbDeviceDiscovery
    {
        // No KNX USB interface is attached here.
        public static IEnumerable<UsbDeviceInfo> GetAttachedUsbDevices() => Array.Empty<UsbDeviceInfo>();
    }
}

namespace Knx.Falcon.Sdk
{
    public sealed class KnxBus : IDisposable
    {
        // The bus: the last value written to each group address, and every connected bus.
        static readonly Dictionary<string, byte[]> values = new();
        static readonly Dictionary<string, int> sizes = new();
        static readonly List<KnxBus> connected = new();

        readonly ConnectorParameters parameters;
        public KnxBus(ConnectorParameters parameters) { this.parameters = parameters; }

        public BusConnectionState ConnectionState { get; private set; } = BusConnectionState.Closed;
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<GroupEventArgs> GroupMessageReceived;

        public void Connect()
        {
            // No network traffic happens here: only Type IpTunneling with a non-empty HostAddress
            // is accepted, so USB or routing connection strings that the real SDK can open fail in
            // this stub.
            if (!parameters.Get("Type").Equals("IpTunneling", StringComparison.OrdinalIgnoreCase) || parameters.Get("HostAddress") == "")
                throw new InvalidOperationException("no KNX interface at '" + parameters.ConnectionString + "'");
            lock (connected) connected.Add(this);
            SetState(BusConnectionState.Connected);
        }

        /// <summary>
        /// The priority argument is ignored here, while the real SDK sends it with the telegram.
        /// </summary>
        public bool WriteGroupValue(GroupAddress address, GroupValue value, MessagePriority priority)
        {
            CheckConnected();
            lock (connected)
            {
                values[address.ToString()] = (byte[])value.Value.Clone();
                sizes[address.ToString()] = value.SizeInBit;
            }
            Send(address, value, GroupEventType.ValueWrite);
            return true;
        }

        // A device holding the address answers with its value; an address never written gets no answer.
        public bool RequestGroupValue(GroupAddress address, MessagePriority priority)
        {
            CheckConnected();
            GroupValue value = null;
            lock (connected)
                if (values.TryGetValue(address.ToString(), out byte[] bytes))
                    value = sizes[address.ToString()] <= 8 ? new GroupValue(bytes[0], sizes[address.ToString()]) : new GroupValue(bytes);
            if (value != null)
                Send(address, value, GroupEventType.ValueResponse);
            return true;
        }

        public void Dispose()
        {
            lock (connected) connected.Remove(this);
            if (ConnectionState == BusConnectionState.Connected)
                SetState(BusConnectionState.Closed);
        }

        void CheckConnected()
        {
            if (ConnectionState != BusConnectionState.Connected)
                throw new InvalidOperationException("KNX bus not connected");
        }

        void SetState(BusConnectionState state)
        {
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // Every handler on every connected bus gets its own copy of the bytes.
        static void Send(GroupAddress address, GroupValue value, GroupEventType type)
        {
            KnxBus[] buses;
            lock (connected) buses = connected.ToArray();
            foreach (KnxBus bus in buses)
                foreach (Delegate d in bus.GroupMessageReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
                    ((EventHandler<GroupEventArgs>)d)(bus, new GroupEventArgs(address, value.Copy(), type));
        }
    }
}
