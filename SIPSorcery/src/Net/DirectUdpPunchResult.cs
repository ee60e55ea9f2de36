/*
 * Bare holder of public, unvalidated fields: a flag, three integer counts and a reason string.
 */
namespace SIPSorcery.Net
{
    public sealed class DirectUdpPunchResult
    {
        public bool Success;
        public int Probes;
        public int Sockets;
        public int Responses;
        public string Reason;
    }
}
