namespace ZalneRia.Entitys
{
    /// <summary>
    /// 设备连接情况设置类
    /// </summary>
    public class Setup_DeviceConnectInfo
    {
        /// <summary>
        /// 最后一次连接的串口
        /// </summary>
        public string LastComPort { get; set; }
        /// <summary>
        /// 最后一次连接的麦克风设备
        /// </summary>
        public string LastMicDevice { get; set; }
        /// <summary>
        /// 最后一次连接的音频设备
        /// </summary>
        public string LastAudioDevice { get; set; }
    }
}
