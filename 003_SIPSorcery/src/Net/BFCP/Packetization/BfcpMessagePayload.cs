namespace SIPSorcery.net.BFCP.Packetization;

public class BfcpMessagePayload
{
    public BfcpAttribute[] Attributes;

    public BfcpMessagePayload(BfcpAttribute[] attributes)
    {
        Attributes = attributes;
    }

    /// <summary>
    /// Sum of each attribute's Length, which is expected to include its own header and padding.
    /// </summary>
    public int Length => Attributes.Sum(a => a.Length);
}
