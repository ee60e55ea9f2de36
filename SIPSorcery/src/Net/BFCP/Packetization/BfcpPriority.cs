/*
 * Floor request priority in a 16-bit value, ranked Lowest 0 to Highest 4.
 */
namespace SIPSorcery.net.BFCP.Packetization
{
    public enum BfcpPriority : ushort
    {
        Lowest = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Highest = 4,
    }
}
