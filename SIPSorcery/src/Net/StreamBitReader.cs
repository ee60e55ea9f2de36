/*
 * Reads big-endian fields from a byte segment through one bit cursor, most significant bit first.
 * Sub-byte reads may not cross a byte boundary, and whole-byte reads require the cursor to be on a
 * byte boundary; both throw ArgumentException otherwise.
 */
using System;
using System.Buffers.Binary;

namespace SIPSorcery.net;

internal class StreamBitReader
{
    private const byte BitsInByte = 8;

    private readonly ArraySegment<byte> _buffer;
    private int _bitOffset;

    private int ByteOffset => _bitOffset / BitsInByte;
    private int BitPositionInsideByte => _bitOffset % BitsInByte;


    public StreamBitReader(ArraySegment<byte> buffer)
    {
        _buffer = buffer;
    }

    /// <summary>
    /// Reads bitsCount bits from the current byte. From 0xB0 at bit 0, Get(3) masks with 0xE0 to
    /// get 0xA0, shifts right 5 to return 5, and leaves the cursor at bit 3.
    /// </summary>
    public int Get(int bitsCount)
    {
        // At bit 6, Get(3) would need a bit of the next byte and throws.
        if (BitPositionInsideByte + bitsCount > BitsInByte)
        {
            throw new ArgumentException();
        }

        // The index is relative to the segment's start and throws past its count.
        var @byte = _buffer[ByteOffset];
        var value = (((1 << bitsCount) - 1) << (BitsInByte - BitPositionInsideByte - bitsCount) & @byte) >>
                    (BitsInByte - BitPositionInsideByte - bitsCount);
        _bitOffset += bitsCount;
        return value;
    }

    public bool GetBool()
    {
        return GetBit() == 1;
    }

    public byte GetByte()
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        var value = _buffer[ByteOffset];
        _bitOffset += BitsInByte;
        return value;
    }

    public ushort GetUInt16()
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        // ReadUInt16BigEndian throws when fewer than two bytes remain.
        var segment = _buffer.Slice(ByteOffset);
        var value = BinaryPrimitives.ReadUInt16BigEndian(segment);
        _bitOffset += 16;
        return value;
    }

    public uint GetUInt32()
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        var segment = _buffer.Slice(ByteOffset);
        var value = BinaryPrimitives.ReadUInt32BigEndian(segment);
        _bitOffset += 32;
        return value;
    }

    public byte[] GetBytes(int bytesCount)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        var value = _buffer.Slice(ByteOffset, bytesCount).ToArray();
        _bitOffset += BitsInByte * bytesCount;
        return value;
    }

    private int GetBit()
    {
        // A single bit always fits in the current byte, so no boundary check is needed.
        var value = (_buffer[ByteOffset] >> (BitsInByte - BitPositionInsideByte - 1)) & 1;
        _bitOffset++;
        return value;
    }
}
