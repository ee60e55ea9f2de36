/*
 * Internal send hook the UDP channel calls through an interface cast for acks and resends.
 */
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP.Channels
{
    internal interface IBfcpChannel
    {
        Task Send(BfcpMessage message, CancellationToken cancellationToken);
    }
}
