namespace SIPSorcery.net.BFCP.Packetization;

/// <summary>
/// Length covers the 2-byte common header and the content, not the padding (RFC 8855); on the wire
/// PaddingSize zero bytes follow up to a multiple of 4. For example, 3 content bytes give a Length
/// of 2+3 = 5 and 3 bytes of padding.
/// </summary>
public abstract class BfcpAttribute
{
    private const int AttributeCommonHeaderLength = 2;
    private const int AttributeLengthMultiplier = 4;

    protected BfcpAttribute(bool mandatory, byte length)
    {
        Mandatory = mandatory;
        Length = length;
    }

    public abstract BfcpAttributeType Type { get; }

    private byte _length;

    public bool Mandatory { get; }

    public byte Length
    {
        get
        {
            // A non-zero length, whether passed in or computed earlier, is cached and never
            // recomputed, so later changes to the content do not update it.
            if (_length > 0)
            {
                return _length;
            }

            _length = (byte)(ContentLength + AttributeCommonHeaderLength);
            return _length;
        }
        init => _length = value;
    }

    protected abstract byte ContentLength { get; }


    public int PaddingSize
    {
        get
        {
            // For example, a 2-byte content gives (2+2)%4 = 0, so no padding is needed, while a
            // 5-byte content gives 7%4 = 3 and so 1 byte of padding.
            var remainder = (ContentLength + AttributeCommonHeaderLength) % AttributeLengthMultiplier;
            return remainder == 0 ? 0 : (AttributeLengthMultiplier - remainder);
        }
    }
}
