/*
 * Acts as the floor-control server of a BFCP exchange. The constructor advertises server-only
 * control with the conference's floor, conference and user IDs, and each floor action sends a
 * message over the BfcpChannel and then reports the new status through ChangeFloorStatus.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP;
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Net;
using System;

namespace SIPSorcery.net.BFCP;

class ServerModeCommunication : BfcpCommunication
{
    public ServerModeCommunication(int version, BfcpChannel bfcpChannel, Conference conference, string streamLabel, IFloorSubscriber floorSubscriber, ILogger logger = null) : base(version, bfcpChannel, conference, floorSubscriber, logger)
    {
        // set BfcpMediaFormat
        BfcpMediaFormat = new SDPBfcpMediaFormat
        {
            Version = version,
            FloorControl = FloorControlTypes.ServerOnly,
            FloorId = conference.FloorId,
            ConferenceId = conference.Id,
            UserId = conference.UserId,
            StreamLabel = streamLabel
        };

    }

    public override FloorRequest RequestFloor(BfcpPriority priority)
    {
        // The Conference decides the request's status; that status goes to the peer as a
        // FloorStatus message and is then reported locally.
        var floorRequest = Conference.RequestFloor(priority);

        var request = BfcpMessageFactory.CreateFloorStatusMessage(Version, Conference, floorRequest);
        BfcpChannel.SendRequest(request);
        ChangeFloorStatus(floorRequest.Status);
        return floorRequest;
    }

    public override void ReleaseFloor(FloorRequest floorRequest)
    {
        // Sends the given request's state as a FloorStatus message and reports Released locally,
        // without updating the Conference.
        var releaseFloorRequest = BfcpMessageFactory.CreateFloorStatusMessage(Version, Conference, floorRequest);
        BfcpChannel.SendRequest(releaseFloorRequest);
        ChangeFloorStatus(BfcpRequestStatus.Released);
    }

    public override void RevokeFloor()
    {
        SendFloorRequestRevokedMessage(new FloorRequest(1, BfcpRequestStatus.Revoked));
        ChangeFloorStatus(BfcpRequestStatus.Revoked);
    }

    void SendFloorRequestRevokedMessage(FloorRequest floorRequest)
    {
        // Send failures are logged and swallowed, so RevokeFloor still reports Revoked locally
        // even when no message was sent.
        try
        {
            var statusRequest = BfcpMessageFactory.CreateFloorRequestStatusMessage(Version, Conference, floorRequest);
            BfcpChannel.SendRequest(statusRequest);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error handling floor request revoked");
        }

    }
}
