using System.Collections.Generic;

namespace SIPSorcery.Net;

/// <summary>
/// Optional FEC bridge for video RTP streams.
/// </summary>
public interface IVideoFecBridge
{
    /// <summary>Returns true when the RTP payload type is the negotiated FEC PT.</summary>
    bool IsFecPayloadType( int payloadType );

    /// <summary>
    /// Processes an FEC packet. Returns recovered media packet(s), if any.
    /// </summary>
    IList<RTPPacket> OnFecPacket( RTPPacket fecPacket );

    /// <summary>
    /// Passes a media packet to the FEC state.
    /// Returns any media packets recovered as a side effect.
    /// </summary>
    IList<RTPPacket> OnMediaPacket( RTPPacket mediaPacket );
}

/// <summary>Optional RTX bridge for video RTP streams.</summary>
public interface IVideoRtxBridge
{
    /// <summary>Returns true when the RTP payload type is the negotiated RTX PT.</summary>
    bool IsRtxPayloadType( int payloadType );

    /// <summary>Caches the original media packet for sender-side RTX.</summary>
    void ObserveMediaPacket( RTPPacket mediaPacket );

    /// <summary>Unwraps an RFC 4588 RTX packet.</summary>
    RTPPacket UnwrapRtxPacket( RTPPacket rtxPacket );
}
