namespace ZalneRia.Enums
{
    /// <summary>
    /// USB命令类型
    /// </summary>
    public enum USBCmdType
    {
        /// <summary>
        /// 请求
        /// </summary>
        CMD,
        /// <summary>
        /// 响应
        /// </summary>
        REP
    }
}
