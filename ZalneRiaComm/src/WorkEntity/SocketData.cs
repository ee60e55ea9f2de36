/*
 * Pairs a socket command code with an untyped, optional payload.
 */
using ZalneRiaComm.Enums;


namespace ZalneRiaComm.WorkEntity
{
    public class SocketData
    {
        public CmdDataType Cmd { get; set; }
        public object? Data { get; set; }
    }
}
