// Stand-in for the SIPSorcery package (SIP stack with RTP media), which no registry here serves.
// SIPSorcery.Media: a media session takes its RTP port from the range and binds it, but sends no RTP.
// Only the members the program calls.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    public class VoIPMediaSessionConfig
    {
        /// <summary>
        /// The audio source and sink the session carries; nothing is sent without RTP.
        /// </summary>
        public MediaEndPoints? MediaEndPoint { get; set; }

        public PortRange? RtpPortRange { get; set; }
    }

    public class VoIPMediaSession
    {
        private Socket? rtpSocket;

        /// <summary>
        /// Binds the next free port of the range (any free port without one).
        /// </summary>
        public VoIPMediaSession(VoIPMediaSessionConfig config)
        {
            var rtpPortRange = config.RtpPortRange;
            for (var attempt = 0; rtpSocket == null; attempt++)
            {
                try
                {
                    rtpSocket = NetServices.CreateBoundUdpSocket(IPAddress.Any, rtpPortRange?.GetNextPort() ?? 0);
                }
                catch (SocketException) when (attempt < 100)
                {
                }
            }
            CurrentPort.Add(((IPEndPoint)rtpSocket.LocalEndPoint!).Port);
        }

        /// <summary>
        /// The local RTP ports in use.
        /// </summary>
        public List<int> CurrentPort { get; } = new List<int>();

        /// <summary>
        /// The codec both ends agreed on; nothing is negotiated without a SIP stack.
        /// </summary>
        public string? Codec { get; }

        public void Close()
        {
            rtpSocket?.Close();
            rtpSocket = null;
            CurrentPort.Clear();
        }
    }
}
