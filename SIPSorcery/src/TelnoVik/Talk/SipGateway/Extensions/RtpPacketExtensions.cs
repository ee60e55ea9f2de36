/*
 * Serializes an RTP packet into a caller-supplied buffer without allocating a packet array. The
 * header is written field by field in network byte order, and the payload follows at the header
 * length reported through GetBytes. GetBufferSize gives the size the buffer needs. ReverseBytes
 * swaps byte order for the little-endian conversion.
 */
using System;
using System.Runtime.CompilerServices;
using SIPSorcery.Net;

namespace TelnoVik.Talk.SipGateway.Extensions;

public static class RtpPacketExtensions
{
    /// <summary>
    /// The buffer must hold at least GetBufferSize bytes; the returned segment covers only the
    /// bytes written.
    /// </summary>
    public static ArraySegment<byte> CopyToBuffer(this RTPPacket packet, byte[] buffer)
    {
        packet.Header.GetBytes(buffer, out var bytesLength);

        Array.Copy(packet.Payload, 0, buffer, bytesLength, packet.Payload.Length);

        return new ArraySegment<byte>(buffer, 0, packet.Payload.Length + bytesLength);
    }

    public static void GetBytes(this RTPHeader rtpHeader, byte[] buffer, out int length)
    {
        // Packs V(2), P, X, CC(4), M and PT(7) into 16 bits. Version 2, marker 1 and PT 96 give
        // 32768 + 128 + 96 = 0x80E0. Convert.ToUInt16 throws if the sum exceeds 65535.
        var vpxcc1 = Convert.ToUInt16(
            rtpHeader.Version * 16384 +
            rtpHeader.PaddingFlag * 8192 +
            rtpHeader.HeaderExtensionFlag * 4096 +
            rtpHeader.CSRCCount * 256 +
            rtpHeader.MarkerBit * 128 +
            rtpHeader.PayloadType);
        var sequenceNumber = rtpHeader.SequenceNumber;
        var timestamp = rtpHeader.Timestamp;
        var syncSource = rtpHeader.SyncSource;
        var extensionProfile = rtpHeader.ExtensionProfile;
        var extensionLength = rtpHeader.ExtensionLength;

        // Callers use this as the payload offset.
        length = rtpHeader.Length;

        // Swapping on little-endian hosts makes the raw copies below land high byte first.
        if (BitConverter.IsLittleEndian)
        {
            vpxcc1 = vpxcc1.ReverseBytes();
            sequenceNumber = sequenceNumber.ReverseBytes();
            timestamp = timestamp.ReverseBytes();
            syncSource = syncSource.ReverseBytes();
            extensionProfile = extensionProfile.ReverseBytes();
            extensionLength = extensionLength.ReverseBytes();
        }

        unsafe
        {
            fixed (byte* ptr = buffer)
            {
                // Raw pointer writes at offsets 0, 2, 4 and 8 skip bounds checks, so the buffer
                // must hold at least 12 bytes plus any extension.
                Unsafe.Copy(ptr, in vpxcc1);
                Unsafe.Copy(ptr + 2, in sequenceNumber);
                Unsafe.Copy(ptr + 4, in timestamp);
                Unsafe.Copy(ptr + 8, in syncSource);

                // The extension profile and length sit right after the CSRC list, at 12 + 4 ×
                // CSRCCount.
                if (rtpHeader.HeaderExtensionFlag == 1)
                {
                    // BitConverter.GetBytes emits host order, so the already-swapped value comes
                    // out big-endian.
                    Buffer.BlockCopy(BitConverter.GetBytes(extensionProfile), 0, buffer,
                        12 + 4 * rtpHeader.CSRCCount,
                        2);
                    Buffer.BlockCopy(BitConverter.GetBytes(extensionLength), 0, buffer,
                        14 + 4 * rtpHeader.CSRCCount,
                        2);
                }

                // ExtensionLength counts 32-bit words; a length of 2 copies 8 bytes starting at 16
                // + 4 × CSRCCount.
                if (rtpHeader.ExtensionLength > 0 && rtpHeader.ExtensionPayload != null)
                {
                    Buffer.BlockCopy(
                        rtpHeader.ExtensionPayload,
                        0,
                        buffer,
                        16 + 4 * rtpHeader.CSRCCount,
                        rtpHeader.ExtensionLength * 4);
                }
            }
        }
    }

    public static int GetBufferSize(this RTPPacket packet)
    {
        return packet.Payload.Length + packet.Header.Length;
    }

    /// <summary>
    /// 0x1234 becomes 0x3412; the unsigned shift brings in no sign bits.
    /// </summary>
    public static ushort ReverseBytes(this ushort value)
    {
        return (ushort)(((value & 0xFF) << 8) | ((value & 0xFF00) >>> 8));
    }

    /// <summary>
    /// 0x11223344 becomes 0x44332211.
    /// </summary>
    public static uint ReverseBytes(this uint value)
    {
        return ((value & 0x000000FF) << 24) |
               ((value & 0x0000FF00) << 8) |
               ((value & 0x00FF0000) >> 8) |
               ((value & 0xFF000000) >> 24);
    }

    /// <summary>
    /// Moves each of the eight bytes to the mirrored position, so 0x0102030405060708 becomes
    /// 0x0807060504030201.
    /// </summary>
    public static ulong ReverseBytes(this ulong value)
    {
        return
            ((value & 0x00000000000000FF) << 56) |
            ((value & 0x000000000000FF00) << 40) |
            ((value & 0x0000000000FF0000) << 24) |
            ((value & 0x00000000FF000000) << 8) |
            ((value & 0x000000FF00000000) >> 8) |
            ((value & 0x0000FF0000000000) >> 24) |
            ((value & 0x00FF000000000000) >> 40) |
            ((value & 0xFF00000000000000) >> 56);
    }
}
