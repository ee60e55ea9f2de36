/*
 * Client role of BfcpCommunication. It advertises ClientOnly floor control in its SDP format and
 * sends FloorRequest and FloorRelease messages to the peer.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP;
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Net;

namespace SIPSorcery.net.BFCP;

internal class ClientModeCommunication : BfcpCommunication
{
    public ClientModeCommunication(int version, BfcpChannel bfcpChannel, Conference conference, string streamLabel, IFloorSubscriber subscriber, ILogger logger = null)
        : base(version, bfcpChannel, conference, subscriber, logger)
    {
        BfcpMediaFormat = new SDPBfcpMediaFormat
        {
            Version = version,
            FloorControl = FloorControlTypes.ClientOnly,
            FloorId = conference.FloorId,
            StreamLabel = streamLabel
        };
    }
    
    public override FloorRequest RequestFloor(BfcpPriority priority)
    {
        // The request is created locally first. The message is built from the version and
        // conference only, and the local status is raised right after SendRequest, not after any
        // reply from the peer.
        var floorRequest = Conference.RequestFloor(priority);
        var floorRequestMessage = BfcpMessageFactory.CreateFloorRequestMessage(Version, Conference);
        
        BfcpChannel.SendRequest(floorRequestMessage);

        ChangeFloorStatus(floorRequest.Status);
        return floorRequest;
    }

    public override void ReleaseFloor(FloorRequest floorRequest)
    {
        var floorReleaseMessage = BfcpMessageFactory.CreateFloorReleaseMessage(Version, Conference, floorRequest);
        BfcpChannel.SendRequest(floorReleaseMessage);
        // Status becomes Released as soon as the release is sent, whatever the peer answers.
        ChangeFloorStatus(BfcpRequestStatus.Released);
    }

    public override void RevokeFloor()
    {
    }
}
