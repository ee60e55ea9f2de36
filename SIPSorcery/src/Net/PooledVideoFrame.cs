using System;
using System.Buffers;

namespace SIPSorcery.Net;

/// <summary>
/// Represents one encoded video frame in a rented buffer.
/// Each consumer must receive its own clone; call <see cref="Dispose"/> exactly once.
/// </summary>
public sealed class PooledVideoFrame : IDisposable
{
    private byte[] _buffer;
    /// <summary>
    /// The length is the requested size; the rented array may be longer than it.
    /// </summary>
    private readonly int _length;

    private PooledVideoFrame( byte[] buffer, int length )
    {
        _buffer = buffer ?? throw new ArgumentNullException( nameof( buffer ) );
        _length = length;
    }

    /// <summary>Rented backing array. Encoded bytes start at offset 0.</summary>
    public byte[] Buffer
    {
        get
        {
            // The buffer field becomes null once disposed, so a use after Dispose throws rather
            // than reaching an array that has already gone back to the pool.
            var buffer = System.Threading.Volatile.Read( ref _buffer );
            return buffer ?? throw new ObjectDisposedException( nameof( PooledVideoFrame ) );
        }
    }

    /// <summary>Valid byte count in <see cref="Buffer"/>.</summary>
    public int Length => _length;

    internal static PooledVideoFrame Rent( int minimumLength )
    {
        if( minimumLength <= 0 )
        {
            throw new ArgumentOutOfRangeException( nameof( minimumLength ) );
        }

        // ArrayPool may hand back a larger array, so Length, not Buffer.Length, bounds the valid
        // data.
        return new PooledVideoFrame( ArrayPool<byte>.Shared.Rent( minimumLength ), minimumLength );
    }

    /// <summary>Copies encoded bytes into a caller-owned array.</summary>
    public byte[] ToArray()
    {
        var copy = new byte[ _length ];
        Buffer.AsSpan( 0, _length ).CopyTo( copy );
        return copy;
    }

    public void Dispose()
    {
        // The swap makes Dispose idempotent, so the array returns to the pool only once even when
        // called concurrently.
        var buffer = System.Threading.Interlocked.Exchange( ref _buffer, null );
        if( buffer != null )
        {
            ArrayPool<byte>.Shared.Return( buffer );
        }
    }
}
