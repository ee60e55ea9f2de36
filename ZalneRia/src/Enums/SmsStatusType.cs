namespace ZalneRia.Enums
{
    /// <summary>
    /// 发送状态类型
    /// </summary>
    public enum SmsStatusType
    {
        /// <summary>
        /// 提交状态
        /// </summary>
        提交状态,
        /// <summary>
        /// 发送状态
        /// </summary>
        发送状态
    }
}
