namespace ZalneRia.Enums
{
    /// <summary>
    /// 发送SMS状态码
    /// </summary>
    public enum SmsCmd
    {
        /// <summary>
        /// 发送
        /// </summary>
        发送,
        /// <summary>
        /// 接收
        /// </summary>
        接收,
        /// <summary>
        /// 状态
        /// </summary>
        状态
    }
}
