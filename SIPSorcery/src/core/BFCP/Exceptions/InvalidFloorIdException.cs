/*
 * Exception that records the floor id that was rejected.
 */
namespace SIPSorcery.core.BFCP.Exceptions;

public class InvalidFloorIdException : Exception
{
    public ushort FloorId { get; }

    public InvalidFloorIdException(ushort floorId)
    {
        FloorId = floorId;
    }
}
