namespace ZalneRia.Enums
{
    /// <summary>
    /// 设备控制类型
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// 关机
        /// </summary>
        Close,
        /// <summary>
        /// 开机
        /// </summary>
        Open,
        /// <summary>
        /// 重启
        /// </summary>
        Restart
    }
}
