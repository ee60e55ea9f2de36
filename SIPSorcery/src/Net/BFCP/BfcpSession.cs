/*
 * Holds one BFCP session: a Conference with identifiers taken from the SDP format, a UDP channel
 * on a port from the given range, and the communication object that speaks the protocol. The
 * remote SDP is applied first, which records its BFCP media line and the peer endpoint. Building
 * the answer announcement then picks the role and creates the communication object: client when
 * the offer's floor control is server-only, server otherwise. Start, RequestFloor, ReleaseFloor
 * and RevokeFloor work through that object, so they depend on the announcement having been built.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP;
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.net.BFCP;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SIPSorcery.Sys;

namespace SIPSorcery.net.BFCP;

public class BfcpSession : IDisposable
{
    private readonly Conference _conference;
    private readonly BfcpChannel _bfcpChannel;
    private readonly IFloorSubscriber _floorSubscriber;
    private readonly ILogger _logger;
    private IBfcpCommunication _bfcpCommunication;
    private SDPMediaAnnouncement _offerBfcpMediaAnnouncement;

    public string StreamLabel { get; }

    public BfcpSession(PortRange dynamicPortRange, SDPBfcpMediaFormat bfcpMediaFormat,
        IFloorSubscriber floorSubscriber, ILogger logger = null)
    {
        _floorSubscriber = floorSubscriber;
        _logger = logger;
        // Zero identifiers fall back to 1: a ConferenceId of 0 gives Id 1, while a FloorId of 7
        // stays 7.
        _conference = new Conference
        {
            Id = (uint)(bfcpMediaFormat.ConferenceId != 0 ? bfcpMediaFormat.ConferenceId : 1),
            FloorId = (ushort)(bfcpMediaFormat.FloorId == 0 ? 1 : bfcpMediaFormat.FloorId),
            UserId = (ushort)(bfcpMediaFormat.UserId ==0 ? 1 : bfcpMediaFormat.UserId)
        };

        StreamLabel = string.IsNullOrEmpty(bfcpMediaFormat.StreamLabel) ? "2" : bfcpMediaFormat.StreamLabel;
        // The channel exists from construction, so its port can go into the answer before the
        // protocol starts.
        _bfcpChannel = new BfcpUdpChannel(dynamicPortRange, logger: logger);
    }

    public Conference Conference => _conference;
    public event Action<BfcpRequestStatus> FloorStatusChanged;

    public Task Start()
    {
        // With no BFCP m-line in the remote description nothing starts, nor before
        // CreateBfcpSdpMediaAnnouncement has created the communication object.
        if (_offerBfcpMediaAnnouncement == null || _bfcpCommunication == null)
        {
            return Task.CompletedTask;
        }

        _bfcpCommunication.Start();
        return Task.CompletedTask;
    }

    public void Close(string reason)
    {
        FloorStatusChanged = null;
        _bfcpCommunication?.Close(reason);
    }

    public FloorRequest RequestFloor(BfcpPriority priority)
    {
        // Throws NullReferenceException until CreateBfcpSdpMediaAnnouncement has created the
        // communication object; the same holds for ReleaseFloor and RevokeFloor.
        return _bfcpCommunication.RequestFloor(priority);
    }

    public void ReleaseFloor(FloorRequest floorRequest)
    {
        _bfcpCommunication.ReleaseFloor(floorRequest);
    }

    public void RevokeFloor()
    {
        _bfcpCommunication.RevokeFloor();
    }

    public SDPMediaAnnouncement CreateBfcpSdpMediaAnnouncement()
    {
        if(_offerBfcpMediaAnnouncement == null)
        {
            return null;
        }

        // The answer line uses the local channel port and a single "*" format. Transport and
        // m-line index are copied from the offer so the answer lines up with the offered line.
        var announcement = new SDPMediaAnnouncement(SDPMediaTypesEnum.application, (int)_bfcpChannel.Port,
            new List<SDPApplicationMediaFormat> { new ("*") });
        
        announcement.Transport = _offerBfcpMediaAnnouncement.Transport;
        announcement.MLineIndex = _offerBfcpMediaAnnouncement.MLineIndex;

        if (_offerBfcpMediaAnnouncement.BfcpMediaFormat.FloorControl == FloorControlTypes.ServerOnly)
        {
            // The ?? keeps any existing object, so the role chosen by the first call stays fixed
            // on later calls.
            _bfcpCommunication = _bfcpCommunication ?? new ClientModeCommunication(
                _offerBfcpMediaAnnouncement.BfcpMediaFormat.Version, _bfcpChannel,
                _conference, StreamLabel, _floorSubscriber, _logger);
        }
        else
        {
            _bfcpCommunication = _bfcpCommunication ?? new ServerModeCommunication(
                _offerBfcpMediaAnnouncement.BfcpMediaFormat.Version, _bfcpChannel,
                _conference, StreamLabel, _floorSubscriber, _logger);
        }

        announcement.BfcpMediaFormat = _bfcpCommunication.BfcpMediaFormat;
        // Removing before adding keeps repeated calls from attaching the same handlers twice. The
        // session's current handler list is copied, so handlers added to the session later are not
        // forwarded unless this method runs again.
        _bfcpCommunication.FloorStatusChanged -= FloorStatusChanged;
        _bfcpCommunication.FloorStatusChanged += FloorStatusChanged;

        return announcement;
    }

    public SetDescriptionResultEnum SetRemoteDescription(SDP sessionDescription)
    {
        if (sessionDescription == null)
        {
            throw new ArgumentNullException("sessionDescription", "The session description cannot be null for SetRemoteDescription.");
        }

        // A missing BFCP line leaves the channel destination unchanged and still returns OK.
        _offerBfcpMediaAnnouncement = sessionDescription.GetBfcpMediaAnnouncement();

        if (_offerBfcpMediaAnnouncement == null)
        {
            return SetDescriptionResultEnum.OK;
        }

        IPAddress remoteRtpAddress = null;
        if (sessionDescription.Connection != null &&
            !string.IsNullOrEmpty(sessionDescription.Connection.ConnectionAddress))
        {
            // This is the session-level address, used when the BFCP line has none. Parse throws
            // FormatException on text that is not an IP address.
            remoteRtpAddress = IPAddress.Parse(sessionDescription.Connection.ConnectionAddress);
        }

        IPEndPoint announcementDestination =
            GetAnnouncementDestination(_offerBfcpMediaAnnouncement, remoteRtpAddress);
        _bfcpChannel.DestinationEndPoint = announcementDestination;

        return SetDescriptionResultEnum.OK;
    }

    public void Dispose()
    {
        // Close clears the session event and closes the communication object before it is
        // disposed.
        Close("dispose");
        _bfcpCommunication?.Dispose();
    }

    public void SetDestinationAddress(IPAddress remoteAddress)
    {
        // Nothing to change when no destination was set, because the remote description carried
        // no BFCP line or no usable address.
        if (_bfcpChannel.DestinationEndPoint != null)
        {
            // Changes only the address of the existing endpoint; the port from the SDP is kept.
            _bfcpChannel.DestinationEndPoint.Address = remoteAddress;
        }
    }

    private IPEndPoint GetAnnouncementDestination(SDPMediaAnnouncement announcement, IPAddress connectionAddress)
    {
        IPEndPoint destinationEndPoint = null;
        // A media-level connection address overrides the session-level one; with neither, the
        // result is null and no destination is set.
        var bfcpDestinationAddress =
            announcement.Connection != null ? IPAddress.Parse(announcement.Connection.ConnectionAddress) : connectionAddress;
        if(bfcpDestinationAddress != null)
        {
            // A port outside 0 to 65535 is replaced by 9 rather than rejected.
            if (announcement.Port < IPEndPoint.MinPort || announcement.Port > IPEndPoint.MaxPort)
            {
                destinationEndPoint = new IPEndPoint(bfcpDestinationAddress, 9);
            }
            else
            {
                destinationEndPoint = new IPEndPoint(bfcpDestinationAddress, announcement.Port);
            }
        }
        return destinationEndPoint;
    }
}
