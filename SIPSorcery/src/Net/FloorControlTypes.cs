/*
 * String values written after a=floorctrl: by SDPBfcpMediaFormat.
 */
namespace SIPSorcery.Net;

public class FloorControlTypes
{
    public const string ServerOnly = "s-only";
    public const string ClientOnly = "c-only";
    public const string ClientServer = "c-s";
}
