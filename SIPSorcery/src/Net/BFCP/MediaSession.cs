/*
 * Wraps an RTPSession and an optional BfcpSession behind one IMediaSession so call code drives
 * both together. A remote description must be accepted by SetRemoteDescription before CreateAnswer
 * works, and the answer is built by the RTP session, then extended with the BFCP m-line and with
 * rejected entries for unanswered offered media. Start, Close and Dispose act on RTP first and
 * BFCP second, RTP events are re-raised from this object, and SetGlobalDestination can later move
 * every stream to another remote address.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.net.RTP;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;

namespace SIPSorcery.net.BFCP;

public class MediaSession : IMediaSession
{

    //https://datatracker.ietf.org/doc/html/draft-ietf-bfcpbis-rfc4582bis-15#section-10.5
    private readonly RTPSession _rtpSession;
    private readonly BfcpSession _bfcpSession;
    private readonly ILogger _logger;

    // Media destination.
    // This destination address is set when the session is started or the offer is set.
    private IPAddress _destinationAddress;
    
    public bool HasAudio => _rtpSession.HasAudio;

    public bool HasVideo => _rtpSession.HasVideo;

    public bool IsClosed => _rtpSession.IsClosed;

    /// <summary>
    /// Assigned only after the RTP session and, when present, the BFCP session accept a
    /// description, so a rejected description leaves the previous value in place.
    /// </summary>
    public SDP RemoteDescription { get; private set; }


    public IPAddress RtpBindAddress => _rtpSession.RtpBindAddress;
    public RTPSession RtpSession => _rtpSession;

    public BfcpSession BfcpSession => _bfcpSession;


    public event Action<string> OnRtpClosed;
    public event Action<IPEndPoint, RTPEvent, RTPHeader> OnRtpEvent;
    public event Action<SDPMediaTypesEnum> OnTimeout;

    private ILogger logger => _logger ?? Log.Logger;

    public MediaSession(RTPSession rtpSession, BfcpSession bfcpSession = null, ILogger logger = null)
    {
        _rtpSession = rtpSession;
        // Subscribed once here, so callers see RTP events without holding the inner RTPSession.
        _rtpSession.OnRtpClosed += (reason) => OnRtpClosed?.Invoke(reason);
        _rtpSession.OnRtpEvent += (ep, evt, hdr) => OnRtpEvent?.Invoke(ep, evt, hdr);
        _rtpSession.OnTimeout += (sdpMediaType) => OnTimeout?.Invoke(sdpMediaType);
        _bfcpSession = bfcpSession;
        _logger = logger;
    }

    public SDP CreateOffer(IPAddress connectionAddress)
    {
        return _rtpSession.CreateOffer(connectionAddress);
    }

    /// <summary>
    /// Creates an SDP answer according to RFC3264.
    /// </summary>
    /// <param name="connectionAddress">The local network address that will be set in the SDP connection line (c=IN IP4 xxxx)</param>
    /// <returns>An SDP session description object.</returns>
    public SDP CreateAnswer(IPAddress connectionAddress)
    {
        // RemoteDescription is only set by a successful SetRemoteDescription, so answering before
        // an offer has been accepted fails here.
        if (RemoteDescription == null)
        {
            throw new ApplicationException("The remote description is not set, cannot create SDP answer.");
        }
        
        var sdp = _rtpSession.CreateAnswer(connectionAddress);

        // Added only when a BFCP session exists and returns an announcement, and always after the
        // RTP media.
        var bfcpSdpMediaAnnouncement = _bfcpSession?.CreateBfcpSdpMediaAnnouncement();
        if (bfcpSdpMediaAnnouncement != null)
        {
            sdp.Media.Add(bfcpSdpMediaAnnouncement);
        }

        //Remote m-lines that are missing in the answer are added as rejected media announcements
        //so that the m-line count of the answer matches the offer.
        if (RemoteDescription.Media.Count != sdp.Media.Count)
        {
            foreach (var remoteMediaAnnouncement in RemoteDescription.Media)
            {

                // Matching is by MLineIndex, not by media type. Example: an offer with audio at 0,
                // video at 1 and BFCP at 2, answered with audio only and no BFCP session, gives
                // counts 3 and 1, so port-0 entries with format "0" are appended for indexes 1 and
                // 2.
                if (sdp.Media.Any(x => x.MLineIndex == remoteMediaAnnouncement.MLineIndex)) continue;

                var announcement = new SDPMediaAnnouncement(
                    remoteMediaAnnouncement.Media, 
                    0,
                    new List<SDPApplicationMediaFormat>
                    {
                        new SDPApplicationMediaFormat("0")
                    }
                )
                {
                    Transport = remoteMediaAnnouncement.Transport,
                    MLineIndex = remoteMediaAnnouncement.MLineIndex
                    
                };
                    sdp.Media.Add(announcement);
            }
        }
        
        return sdp;
    }

    public async Task Start()
    {
        // BFCP starts only after the RTP start completes, and never if the RTP start throws.
        await _rtpSession.Start();
        if (_bfcpSession != null)
        {
            await _bfcpSession.Start();
        }
    }

    public SetDescriptionResultEnum SetRemoteDescription(SIPSorcery.SIP.App.SdpType sdpType, SDP sessionDescription)
    {
        if (sessionDescription is null) throw new ArgumentNullException(nameof(sessionDescription), "The session description cannot be null for SetRemoteDescription.");

        //Take media destination address from the session connection line
        if (sessionDescription?.Connection != null && !string.IsNullOrEmpty(sessionDescription.Connection.ConnectionAddress))
        {
            // Recorded before either session validates the description, so it changes even when
            // the description is then rejected; IPAddress.Parse throws on a value that is not an
            // IP literal, such as a host name.
            _destinationAddress = IPAddress.Parse(sessionDescription.Connection.ConnectionAddress);
        }

        // A BFCP rejection below is returned after the RTP session has already accepted this
        // description.
        var result = _rtpSession.SetRemoteDescription(sdpType, sessionDescription);
        if (result != SetDescriptionResultEnum.OK)
        {
            return result;
        }
        if (_bfcpSession != null)
        {
            result = _bfcpSession.SetRemoteDescription(sessionDescription);
            if (result != SetDescriptionResultEnum.OK)
            {
                return result;
            }
        }
            
        RemoteDescription = sessionDescription;
        return SetDescriptionResultEnum.OK;
    }

    public void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status)
    {
        _rtpSession.SetMediaStreamStatus(kind, status);
    }

    public async Task SendDtmf(byte tone, CancellationToken ct)
    {
        await _rtpSession.SendDtmf(tone, ct);
    }

    public void Close(string reason)
    {
        _rtpSession.Close(reason);
        _bfcpSession?.Close(reason);
    }

    public void Dispose()
    {
        _rtpSession.Dispose();
        _bfcpSession?.Dispose();
    }

    public void SetGlobalDestination(IPAddress remoteAddress)
    {
        // Acts only when IsPrivate holds for the current destination but not for the new address
        // and the two differ; a null destination, meaning no session-level address was seen, or a
        // null argument changes nothing.
        if (remoteAddress is null || remoteAddress.IsPrivate() || _destinationAddress is null || !_destinationAddress.IsPrivate() || _destinationAddress.Equals(remoteAddress))
        {
            return;
        }

        logger.LogDebug($"All media streams address changes from {_destinationAddress} to {remoteAddress}");
        _destinationAddress = remoteAddress;
        // Each stream's RTP and control endpoints are modified in place, so their ports stay and
        // only the IP changes.
        foreach (var audioStream in RtpSession.AudioStreamList)
        {
            audioStream.DestinationEndPoint.Address = _destinationAddress;
            audioStream.ControlDestinationEndPoint.Address = _destinationAddress;
        }
        foreach (var videoStream in RtpSession.VideoStreamList)
        {
            videoStream.DestinationEndPoint.Address = _destinationAddress;
            videoStream.ControlDestinationEndPoint.Address = _destinationAddress;
        }
        _bfcpSession?.SetDestinationAddress(_destinationAddress);
    }
}
