namespace SIPSorcery.net.BFCP.Packetization;

public class BfcpMessagePayload
{
    public BfcpAttribute[] Attributes;

    public BfcpMessagePayload(BfcpAttribute[] attributes)
    {
        Attributes = attributes;
    }

    /// <summary>
    /// Sum of each attribute's Length and its padding, i.e. the payload's size on the wire.
    /// </summary>
    public int Length => Attributes.Sum(a => a.Length + a.PaddingSize);
}
