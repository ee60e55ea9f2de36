/*
 * Writes big-endian fields into a caller-owned byte array through one bit cursor, most significant
 * bit first, mirroring StreamBitReader. Sub-byte and bool writes OR into the current byte, so the
 * array must start zeroed. Whole-byte writes overwrite and require a byte-aligned cursor. Skip and
 * SkipBytes move the cursor without touching any byte.
 */
using System;
using System.Buffers.Binary;

namespace SIPSorcery.net;

internal class StreamBitWriter
{
    private const byte BitsInByte = 8;

    private readonly byte[] _buffer;
    private int _bitOffset;

    private int ByteOffset => _bitOffset / BitsInByte;
    private int BitPositionInsideByte => _bitOffset % BitsInByte;

    private byte CurrentByte
    {
        get => _buffer[ByteOffset];
        set => _buffer[ByteOffset] = value;
    }

    public StreamBitWriter(byte[] buffer)
    {
        _buffer = buffer;
    }

    /// <summary>
    /// At bit 3, Write(5, 3) shifts 5 left by 2 to 0b10100, ORs it in and moves the cursor to 6.
    /// The value must fit in bitsCount bits because it is not masked.
    /// </summary>
    public void Write(int value, int bitsCount)
    {
        if (bitsCount + BitPositionInsideByte > BitsInByte)
        {
            throw new ArgumentException();
        }

        var shiftedValue = value << BitsInByte - bitsCount - BitPositionInsideByte;
        // OR keeps bits already set, so a 0 cannot clear an earlier 1.
        CurrentByte = (byte)(CurrentByte | shiftedValue);
        _bitOffset += bitsCount;
    }

    public void Write(byte value)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        CurrentByte = value;
        _bitOffset += BitsInByte;
    }

    public void Write(byte[] value)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        // BlockCopy throws if the bytes run past the array end.
        Buffer.BlockCopy(value, 0, _buffer, ByteOffset, value.Length);
        _bitOffset += BitsInByte * value.Length;
    }

    /// <summary>
    /// Four bytes, big-endian, as with the uint overload.
    /// </summary>
    public void Write(int value)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        BinaryPrimitives.WriteInt32BigEndian(new Span<byte>(_buffer, ByteOffset, 4), value);
        _bitOffset += 32;
    }

    public void Write(ushort value)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        BinaryPrimitives.WriteUInt16BigEndian(new Span<byte>(_buffer, ByteOffset, 2), value);
        _bitOffset += 16;
    }

    public void Write(uint value)
    {
        if (BitPositionInsideByte != 0)
        {
            throw new ArgumentException();
        }

        BinaryPrimitives.WriteUInt32BigEndian(new Span<byte>(_buffer, ByteOffset, 4), value);
        _bitOffset += 32;
    }


    public void Write(bool value)
    {
        WriteBit(value ? 1 : 0);
    }

    /// <summary>
    /// Skipped bits keep whatever the array already held, and the cursor may end unaligned.
    /// </summary>
    public void Skip(int bitsCount)
    {
        _bitOffset += bitsCount;
    }

    public void SkipBytes(int bytesCount)
    {
        _bitOffset += bytesCount * BitsInByte;
    }


    private void WriteBit(int value)
    {
        var shiftedValue = value << (BitsInByte - BitPositionInsideByte - 1);
        CurrentByte = (byte)(CurrentByte | shiftedValue);
        _bitOffset++;
    }
}
