namespace ZalneRia.Enums
{
    /// <summary>
    /// 设置类型
    /// </summary>
    public enum DeviceSetupKeys
    {
        /// <summary>
        /// 设置设备连接方式
        /// </summary>
        DeviceConnectInfo
    }
}
