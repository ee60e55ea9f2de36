namespace ZalneRia.SIP
{
    /// <summary>
    /// SIP call states in call-flow order; NULL is the default for a new call with no SIP event
    /// yet.
    /// </summary>
    public enum SipCallStatus
    {
        /// <summary>
        /// As the first member it is the enum's zero value, which an uninitialised field takes.
        /// </summary>
        NULL,
        /// <summary>
        /// 呼叫中
        /// </summary>
        CALLING,
        /// <summary>
        /// 来电
        /// </summary>
        INCOMING,
        /// <summary>
        /// 只收SDP
        /// </summary>
        EARLY,
        /// <summary>
        /// 连接中
        /// </summary>
        CONNECTING,
        /// <summary>
        /// 话务建立
        /// </summary>
        CONFIRMED,
        /// <summary>
        /// 断开
        /// </summary>
        DISCONNECTED,
        /// <summary>
        /// 参数Netify
        /// </summary>
        NOTIFY,
        /// <summary>
        /// Dtmf
        /// </summary>
        DTMF
    }
}
