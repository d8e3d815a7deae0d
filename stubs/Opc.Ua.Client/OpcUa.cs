// Stands in for the OPC UA client SDK (Opc.Ua, Opc.Ua.Client) and for the OPC UA server behind it:
// one process-wide table of node values. Only the members OPCUAClient calls; the configuration
// types keep what is set on them and do nothing more.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Opc.Ua
{
    public enum ApplicationType { Server, Client, ClientAndServer, DiscoveryServer }
    public enum TimestampsToReturn { Source, Server, Both, Neither }

    public static class Attributes { public const uint Value = 13; }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadNodeIdUnknown = 0x80340000;
    }

    public struct StatusCode
    {
        public uint Code { get; set; }
        public static implicit operator StatusCode(uint code) => new StatusCode { Code = code };
    }

    public sealed class NodeId
    {
        readonly string text;
        public NodeId(string text) { this.text = text; }
        public override string ToString() => text;
    }

    public sealed class DataValue
    {
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public DateTime SourceTimestamp { get; set; }
    }

    public sealed class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; } = new DataValue();
    }

    public sealed class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public object DataEncoding { get; set; }
    }

    public sealed class WriteValueCollection : List<WriteValue> { }
    public sealed class ReadValueIdCollection : List<ReadValueId> { }
    public sealed class DataValueCollection : List<DataValue> { }
    public sealed class StatusCodeCollection : List<StatusCode> { }
    public sealed class DiagnosticInfoCollection : List<object> { }
    public sealed class RequestHeader { }
    public sealed class ResponseHeader { }

    public sealed class ApplicationDescription { public string DiscoveryUrl { get; set; } }
    public sealed class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
    }

    public sealed class CertificateIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
    }
    public sealed class CertificateTrustList { }
    public sealed class CertificateStoreIdentifier { }
    public sealed class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
    }
    public sealed class TransportQuotas
    {
        public int OperationTimeout { get; set; }
        public int MaxStringLength { get; set; }
    }
    public sealed class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
        public int MinSubscriptionLifetime { get; set; }
    }
    public sealed class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
    }
    public sealed class EndpointConfiguration
    {
        public static EndpointConfiguration Create(ApplicationConfiguration config) => new EndpointConfiguration();
    }
    public sealed class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(ApplicationDescription server, EndpointConfiguration configuration)
        {
            Description = new EndpointDescription { Server = server, EndpointUrl = server?.DiscoveryUrl };
        }
        public EndpointDescription Description { get; private set; }
        public void Update(EndpointDescription description) { Description = description; }
    }

    public interface IUserIdentity { }
    public sealed class AnonymousIdentityToken { }
    public sealed class UserIdentity : IUserIdentity
    {
        public UserIdentity(AnonymousIdentityToken token) { }
    }
}

namespace Opc.Ua.Client
{
    public static class CoreClientUtils
    {
        // Accepts an opc.tcp URL naming a host; the server it names is the node table below.
        public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity, int operationTimeout)
        {
            if (!Uri.TryCreate(discoveryUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != "opc.tcp" || uri.Host == "")
                throw new ArgumentException("not an OPC UA endpoint: " + discoveryUrl);
            return new EndpointDescription { EndpointUrl = discoveryUrl, Server = new ApplicationDescription { DiscoveryUrl = discoveryUrl } };
        }
    }

    public sealed class Session
    {
        // The server's address space: the value last written to each node.
        static readonly Dictionary<string, object> nodes = new();
        bool closed;

        /// <summary>
        /// This opens nothing and ignores every argument but the endpoint URL, while the real SDK
        /// connects to the server and creates and activates a session there.
        /// </summary>
        public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales)
        {
            if (endpoint?.Description?.EndpointUrl == null)
                throw new ArgumentException("no endpoint");
            return Task.FromResult(new Session());
        }

        public void Close() { closed = true; }

        /// <summary>
        /// Any node id is accepted and created on its first write, with no check of attribute, type
        /// or access level, and each result is Good; a real server answers BadNodeIdUnknown for a
        /// node it does not have.
        /// </summary>
        public ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            CheckOpen();
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            lock (nodes)
                foreach (WriteValue w in nodesToWrite)
                {
                    nodes[w.NodeId.ToString()] = w.Value.Value;
                    results.Add(StatusCodes.Good);
                }
            return new ResponseHeader();
        }

        /// <summary>
        /// maxAge, timestampsToReturn, AttributeId and IndexRange are ignored and SourceTimestamp
        /// is never set; a node never written reads back as BadNodeIdUnknown with a null Value.
        /// </summary>
        public ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
            out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            CheckOpen();
            results = new DataValueCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            lock (nodes)
                foreach (ReadValueId r in nodesToRead)
                    results.Add(nodes.TryGetValue(r.NodeId.ToString(), out object value)
                        ? new DataValue { Value = value, StatusCode = StatusCodes.Good, ServerTimestamp = DateTime.UtcNow }
                        : new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown, ServerTimestamp = DateTime.UtcNow });
            return new ResponseHeader();
        }

        void CheckOpen()
        {
            if (closed) throw new InvalidOperationException("session closed");
        }
    }
}
