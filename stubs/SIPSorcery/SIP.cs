// Stand-in for the SIPSorcery package (SIP stack with RTP media), which no registry here serves.
// SIPSorcery.SIP: the plain SIP data types do their plain work (a SIP URI parses from text, headers are
// held, SIPDns resolves through System.Net.Dns); SIPTransport binds its UDP channels but has no SIP
// parser, so it never reports a request that no server sent. Only the members the program calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Sys;

namespace SIPSorcery.SIP
{
    public static class SIPConstants
    {
        public static string SipUserAgentVersionString = "sipsorcery";
        public const int DEFAULT_SIP_PORT = 5060;
    }

    public enum SIPMethodsEnum
    {
        INVITE = 1
    }

    public enum SIPResponseStatusCodesEnum
    {
        Ringing = 180,
        SessionProgress = 183,
        NotFound = 404,
        TemporarilyUnavailable = 480,
        BusyHere = 486,
        Decline = 603
    }

    /// <summary>
    /// A SIP URI: scheme, user and host (with its port, if any).
    /// </summary>
    public class SIPURI
    {
        public string Scheme { get; set; } = "sip";
        public string? User { get; set; }
        /// <summary>
        /// Host and port as written, e.g. "10.0.0.1:5080".
        /// </summary>
        public string Host { get; set; } = "";

        /// <summary>
        /// The host without its port.
        /// </summary>
        public string HostAddress
        {
            get
            {
                if (Host.StartsWith("["))
                {
                    return Host.Substring(1, Host.IndexOf(']') - 1);
                }
                var colon = Host.LastIndexOf(':');
                return colon > 0 && Host.IndexOf(':') == colon ? Host.Substring(0, colon) : Host;
            }
        }

        /// <summary>
        /// The port written in the host, or the default SIP port.
        /// </summary>
        public int HostPort
        {
            get
            {
                var address = HostAddress;
                var rest = Host.Substring(Host.StartsWith("[") ? address.Length + 2 : address.Length).TrimStart(':');
                return int.TryParse(rest, out var port) ? port : SIPConstants.DEFAULT_SIP_PORT;
            }
        }

        /// <summary>
        /// Parses "sip:user@host:port;params", "user@host" or a bare "host:port".
        /// </summary>
        public static SIPURI ParseSIPURIRelaxed(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new FormatException("An empty SIP URI cannot be parsed.");
            }
            var uri = new SIPURI();
            var rest = text.Trim().Trim('<', '>');
            var colon = rest.IndexOf(':');
            if (colon > 0 && (rest.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)))
            {
                uri.Scheme = rest.Substring(0, colon).ToLowerInvariant();
                rest = rest.Substring(colon + 1);
            }
            var end = rest.IndexOfAny(new[] { ';', '?', '>' });
            if (end >= 0)
            {
                rest = rest.Substring(0, end);
            }
            var at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                uri.User = rest.Substring(0, at);
                rest = rest.Substring(at + 1);
            }
            if (rest.Length == 0)
            {
                throw new FormatException($"The SIP URI {text} has no host.");
            }
            uri.Host = rest;
            return uri;
        }

        public override string ToString() => $"{Scheme}:{(User == null ? "" : User + "@")}{Host}";
    }

    public class SIPFromHeader
    {
        public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
        {
            FromName = fromName;
            FromURI = fromURI;
            FromTag = fromTag;
        }

        public string? FromName { get; set; }
        public SIPURI FromURI { get; set; }
        public string? FromTag { get; set; }

        public override string ToString() =>
            (string.IsNullOrEmpty(FromName) ? "" : $"\"{FromName}\" ") + $"<{FromURI}>" + (FromTag == null ? "" : $";tag={FromTag}");
    }

    public class SIPToHeader
    {
        public SIPToHeader(string? toName, SIPURI toURI, string? toTag)
        {
            ToName = toName;
            ToURI = toURI;
            ToTag = toTag;
        }

        public string? ToName { get; set; }
        public SIPURI ToURI { get; set; }
        public string? ToTag { get; set; }

        public override string ToString() =>
            (string.IsNullOrEmpty(ToName) ? "" : $"\"{ToName}\" ") + $"<{ToURI}>" + (ToTag == null ? "" : $";tag={ToTag}");
    }

    public class SIPHeader
    {
        public SIPHeader(SIPFromHeader from, SIPToHeader to, string callId)
        {
            From = from;
            To = to;
            CallId = callId;
        }

        public SIPFromHeader From { get; set; }
        public SIPToHeader To { get; set; }
        public string CallId { get; set; }
    }

    public class SIPEndPoint
    {
        public SIPEndPoint(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        public IPAddress Address { get; }
        public int Port { get; }
    }

    public class SIPRequest
    {
        public SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
        {
            Method = method;
            URI = uri;
            Header = header;
        }

        public SIPMethodsEnum Method { get; }
        public SIPURI URI { get; }
        public SIPHeader Header { get; }
        public SIPEndPoint? RemoteSIPEndPoint { get; set; }
        public string StatusLine => $"{Method} {URI} SIP/2.0";
    }

    /// <summary>
    /// A registrar's answer; none ever arrives without a SIP stack.
    /// </summary>
    public class SIPResponse
    {
    }

    /// <summary>
    /// An established call; none is set up without a SIP stack.
    /// </summary>
    public class SIPDialogue
    {
    }

    /// <summary>
    /// Resolves a SIP URI's host to an end point through System.Net.Dns, keeping the answers.
    /// </summary>
    public static class SIPDns
    {
        private static readonly ConcurrentDictionary<string, SIPEndPoint> Cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An IP host resolves at once; a name only when an earlier lookup cached it.
        /// </summary>
        public static SIPEndPoint? ResolveFromCache(SIPURI uri, bool preferIPv6)
        {
            if (IPAddress.TryParse(uri.HostAddress, out var address))
            {
                return new SIPEndPoint(address, uri.HostPort);
            }
            return Cache.TryGetValue(uri.Host, out var cached) ? cached : null;
        }

        public static async Task<SIPEndPoint?> ResolveAsync(SIPURI uri, bool preferIPv6, CancellationToken cancellationToken)
        {
            var known = ResolveFromCache(uri, preferIPv6);
            if (known != null)
            {
                return known;
            }
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(uri.HostAddress, cancellationToken);
            }
            catch (SocketException)
            {
                return null;
            }
            var family = preferIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            var chosen = addresses.FirstOrDefault(a => a.AddressFamily == family) ?? addresses.FirstOrDefault();
            if (chosen == null)
            {
                return null;
            }
            var endPoint = new SIPEndPoint(chosen, uri.HostPort);
            Cache[uri.Host] = endPoint;
            return endPoint;
        }
    }

    /// <summary>
    /// A UDP channel bound on its end point.
    /// </summary>
    public class SIPUDPChannel
    {
        private readonly Socket socket;

        /// <summary>
        /// Throws a SocketException when the port is taken.
        /// </summary>
        public SIPUDPChannel(IPAddress address, int port)
        {
            socket = NetServices.CreateBoundUdpSocket(address, port);
        }

        public IPEndPoint ListeningEndPoint => (IPEndPoint)socket.LocalEndPoint!;

        public void Close() => socket.Close();
    }

    /// <summary>
    /// Holds the SIP channels. Without a SIP stack it parses nothing it receives, so
    /// SIPTransportRequestReceived is never raised.
    /// </summary>
    public class SIPTransport
    {
        private readonly List<SIPUDPChannel> channels = new();

#pragma warning disable CS0067
        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
#pragma warning restore CS0067

        public void AddSIPChannel(SIPUDPChannel channel)
        {
            lock (channels)
            {
                channels.Add(channel);
            }
        }

        public void Shutdown()
        {
            lock (channels)
            {
                channels.ForEach(c => c.Close());
                channels.Clear();
            }
        }
    }
}
