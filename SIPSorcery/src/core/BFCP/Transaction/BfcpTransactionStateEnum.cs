namespace SIPSorcery.core.BFCP.Transaction
{
    /// <summary>
    /// Processing is zero, so it is the default state.
    /// </summary>
    internal enum BfcpTransactionStateEnum
    {
        Processing, // everything not done yet
        Completed, // i.e. request and ack sent to server
        Expired,
    }
}
