/*
 * Handles RTX retransmission packets, whose payload starts with the two-byte sequence number of
 * the original packet. RtxCapability produces the SDP format that binds an RTX payload type to the
 * original via apt. RtxRtpPacket parses an RTX packet back into the original stream's form, or
 * wraps an original packet and serializes it with RTX numbers in the outer header.
 */
using System;
using System.Buffers.Binary;
using SIPSorcery.Net;
using SIPSorcery.Sys;

namespace SIPSorcery.net.RTP;

public class RtxCapability
{
    public int                        Id                     { get; init; }
    public SDPAudioVideoMediaFormat SdpAudioVideoMediaFormat { get; init; }

    /// <summary>
    /// Copies kind, clock rate and channels from the original format; Id 97 over original 96 gives
    /// fmtp apt=96.
    /// </summary>
    public SDPAudioVideoMediaFormat ToAudioVideoMediaFormat()
        => new(
            SdpAudioVideoMediaFormat.Kind,
            Id, "rtx",
            SdpAudioVideoMediaFormat.ClockRate(),
            SdpAudioVideoMediaFormat.Channels(),
            $"apt={SdpAudioVideoMediaFormat.ID}");
}

public class RtxRtpPacket : RTPPacket
{
    /// <summary>
    /// Set before TryParse runs, because TryParse writes it into the parsed header.
    /// </summary>
    private readonly int _originalPayloadType;

    /// <summary>
    /// Sequence number and payload type of the RTX stream itself; GetBytes puts them on the outer
    /// header.
    /// </summary>
    public ushort RtxSeqNumber;
    public int    RtxPayloadType;

    /// <summary>
    /// The payload type passed here replaces the RTX one on the parsed header, so the packet reads
    /// as the original stream. A buffer that does not parse as an RTX packet throws.
    /// </summary>
    public RtxRtpPacket(byte[] packet, int originalPayloadType)
    {
        _originalPayloadType = originalPayloadType;
        if (!TryParse(packet, this, out _))
        {
            throw new ArgumentException("The buffer is not a valid RTX packet.", nameof(packet));
        }
    }

    /// <summary>
    /// The RTX numbers stay separate from Header until GetBytes.
    /// </summary>
    public RtxRtpPacket(RTPPacket packet, ushort rtxSeqNumber, int rtxPayloadType)
    {
        RtxSeqNumber   = rtxSeqNumber;
        RtxPayloadType = rtxPayloadType;
        Header         = packet.Header;
        Payload        = packet.Payload;
    }

    public static bool TryParse(
        ReadOnlySpan<byte> buffer,
        RtxRtpPacket packet,
        out int consumed)
    {
        consumed = 0;
        if (RTPHeader.TryParse(buffer, out var header, out var parsed))
        {
            // The payload must hold at least the two-byte original sequence number, and the buffer
            // must contain the whole payload.
            if (header.PayloadSize < 2 || parsed < 0 || buffer.Length - parsed < header.PayloadSize)
            {
                return false;
            }

            packet.RtxSeqNumber = header.SequenceNumber;
            packet.RtxPayloadType = header.PayloadType;
            packet.Header = header;
            // The first two payload bytes carry the original sequence number, big-endian.
            packet.Header.SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(buffer[parsed..]);
            packet.Header.PayloadType    = packet._originalPayloadType;
            packet.Header.PayloadSize -= 2;

            // consumed ends as the parsed header length plus 2 plus the remaining payload size.
            consumed += parsed + 2;

            packet.Payload = buffer.Slice(parsed + 2, header.PayloadSize).ToArray();
            consumed += header.PayloadSize;
            return true;
        }

        return false;
    }

    public override byte[] GetBytes()
    {
        // The RTX numbers go on a clone so Header keeps the original sequence number, which is
        // written after it.
        var rtxHeader = Header.Clone();
        rtxHeader.SequenceNumber = RtxSeqNumber;
        rtxHeader.PayloadType = RtxPayloadType;

        var header = rtxHeader.GetBytes();

        // Layout: RTX header, two-byte original sequence number, original payload.
        var bytes = new byte[header.Length + Payload.Length + 2];

        Array.Copy(header, bytes, header.Length);
        // Both branches write the sequence number high byte first, e.g. 0x1234 as 12 34.
        if (BitConverter.IsLittleEndian)
        {
            Buffer.BlockCopy(
                BitConverter.GetBytes(NetConvert.DoReverseEndian(Header.SequenceNumber)), 0, bytes, header.Length, 2);
        }
        else
        {
            Buffer.BlockCopy(BitConverter.GetBytes(Header.SequenceNumber), 0, bytes, header.Length, 2);
        }
        Array.Copy(Payload, 0, bytes, header.Length + 2, Payload.Length);
        return bytes;
    }
}
