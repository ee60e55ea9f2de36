namespace ZalneRia.Enums
{
    /// <summary>
    /// 设备类型
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// 设备
        /// </summary>
        Device,
        /// <summary>
        /// SIM卡1
        /// </summary>
        SIM0,
        /// <summary>
        /// 卡槽2
        /// </summary>
        SIM1,
        /// <summary>
        /// 音频
        /// </summary>
        Audio,
        /// <summary>
        /// USB
        /// </summary>
        USB,
        /// <summary>
        /// 灯
        /// </summary>
        LED,
        /// <summary>
        /// AT通道
        /// </summary>
        AT,
        /// <summary>
        /// 卡IMEI
        /// </summary>
        WIMEI
    }
}
