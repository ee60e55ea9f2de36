namespace ZalneRia.Enums
{
    /// <summary>
    /// 呼叫状态
    /// </summary>
    public enum CallStatus
    {
        /// <summary>
        /// 话务初始化
        /// </summary>
        Trying,
        /// <summary>
        /// 振铃
        /// </summary>
        Rinning,
        /// <summary>
        /// 通话中
        /// </summary>
        Answer,
        /// <summary>
        /// 挂断
        /// </summary>
        Hangup,
        /// <summary>
        /// 通知DTMF
        /// </summary>
        DTMF,
        /// <summary>
        /// 失败
        /// </summary>
        Error=480
    }
}
