// Stands in for Viscon.Communication.Ads (the TwinCAT ADS client) and for the TwinCAT PLC behind it:
// one process-wide symbol table. Only the members TwinCatADS calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;

namespace Viscon.Communication.Ads
{
    public sealed class AdsClient : IDisposable
    {
        // The PLC: one handle per symbol name, and the value last written to each symbol.
        static readonly Dictionary<string, uint> handles = new();
        static readonly Dictionary<uint, object> values = new();

        public AdsClient(string amsNetIdSource, string ipTarget, string amsNetIdTarget, ushort amsPortTarget = 801)
        {
            Ams = new Ams(amsNetIdSource, ipTarget, amsNetIdTarget);
        }

        public Ams Ams { get; }

        public Task<uint> GetSymhandleByNameAsync(string varName)
        {
            Ams.CheckConnected();
            if (string.IsNullOrEmpty(varName))
                throw new AdsException("symbol not found: '" + varName + "'");
            lock (handles)
            {
                if (!handles.TryGetValue(varName.ToLower(), out uint handle))
                    handles[varName.ToLower()] = handle = (uint)handles.Count + 1;
                return Task.FromResult(handle);
            }
        }

        public Task WriteAsync<T>(uint varHandle, T varValue)
        {
            Check(varHandle);
            lock (handles) values[varHandle] = varValue;
            return Task.CompletedTask;
        }

        // The stored value converted to T; default of T for a symbol never written.
        public Task<T> ReadAsync<T>(uint varHandle)
        {
            Check(varHandle);
            lock (handles)
                return Task.FromResult(values.TryGetValue(varHandle, out object v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : default(T));
        }

        public Task ReleaseSymhandleAsync(uint symhandle)
        {
            Check(symhandle);
            return Task.CompletedTask;
        }

        public void Dispose() => Ams.Close();

        void Check(uint handle)
        {
            Ams.CheckConnected();
            lock (handles)
                if (!handles.ContainsValue(handle))
                    throw new AdsException("invalid symbol handle " + handle);
        }
    }

    public sealed class Ams
    {
        readonly string source, ip, target;
        bool connected;

        internal Ams(string source, string ip, string target)
        {
            this.source = source; this.ip = ip; this.target = target;
        }

        // Connects when the target is an IP address and both AMS net ids have six byte fields.
        public Task ConnectAsync()
        {
            if (!IPAddress.TryParse(ip, out _) || !IsNetId(source) || !IsNetId(target))
                throw new AdsException("cannot connect to " + ip + " (" + target + ") from " + source);
            connected = true;
            return Task.CompletedTask;
        }

        internal void CheckConnected()
        {
            if (!connected) throw new AdsException("not connected");
        }

        internal void Close() => connected = false;

        static bool IsNetId(string id)
        {
            string[] parts = (id ?? "").Split('.');
            return parts.Length == 6 && Array.TrueForAll(parts, p => byte.TryParse(p, out _));
        }
    }

    public sealed class AdsException : Exception
    {
        public AdsException(string message) : base(message) { }
    }
}
