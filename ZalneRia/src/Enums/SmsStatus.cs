namespace ZalneRia.Enums
{
    /// <summary>
    /// SMS状态码
    /// </summary>
    public enum SmsStatus
    {
        /// <summary>
        /// 提交中
        /// </summary>
        提交中,
        /// <summary>
        /// 提交成功
        /// </summary>
        提交成功,
        /// <summary>
        /// 提交失败
        /// </summary>
        提交失败,
        /// <summary>
        /// 发送成功
        /// </summary>
        发送成功,
        /// <summary>
        /// 发送失败
        /// </summary>
        发送失败
    }
}
