namespace ZalneRia.Enums
{
    /// <summary>
    /// 命令类型
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// 信息类型
        /// </summary>
        Info, //0
        /// <summary>
        /// 设备信息类型
        /// </summary>
        DeviceInfo, //1
        /// <summary>
        /// 设备状态类型
        /// </summary>
        DeviceStatus, //2
        /// <summary>
        /// 呼叫类型
        /// </summary>
        Call, //3
        /// <summary>
        /// 短消息类型
        /// </summary>
        Sms, //4
        /// <summary>
        /// 设备控制类型
        /// </summary>
        DeviceControl, //5
        /// <summary>
        /// 设置类型
        /// </summary>
        Setup, //6
        /// <summary>
        /// 激活设备（回复激活码）
        /// </summary>
        Active, //7
        /// <summary>
        /// 执行LUA脚本
        /// </summary>
        RUNLUA = 97,
        /// <summary>
        /// 开机
        /// </summary>
        PowerOn,//98
        /// <summary>
        /// 重启
        /// </summary>
        Reboot//99
    }
}
