namespace ZalneRiaComm.Enums
{
    /// <summary>
    /// Socket消息命令枚举
    /// </summary>
    public enum CmdDataType : int
    {
        #region 基础组
        /// <summary>
        /// 心跳消息
        /// </summary>
        Ping = 0,
        /// <summary>
        /// 心跳消息应答
        /// </summary>
        Pong = 1,

        /// <summary>
        /// 客户端消息提示
        /// </summary>
        Tips = 2,

        /// <summary>
        /// 客户端身份验证（服务器回复 OK 即通过）
        /// </summary>
        SetIdentity = 3,

        /// <summary>
        /// 服务器索取WebSocket账户
        /// </summary>
        GetWebSocketAccount = 4,

        /// <summary>
        /// 回复WebSocket账户
        /// </summary>
        ReplyWebSocketAccount = 5,
        #endregion
        #region 信息组
        /// <summary>
        /// 主机信息
        /// </summary>
        HostInfo = 10,

        /// <summary>
        /// 设备信息
        /// </summary>
        DeviceInfo = 11,
        #endregion
        #region 配置组
        /// <summary>
        /// 下发服务器配置
        /// </summary>
        UpdateDbSet = 12,

        /// <summary>
        /// 修改设备配置
        /// </summary>
        UpdateDevice = 13,

        /// <summary>
        /// 修改服务器密码（暂停/恢复呼叫）
        /// </summary>
        UpdatePassword = 14,

        /// <summary>
        /// 文件管理（下载文件）
        /// </summary>
        UpdateFileManager = 15,
        #endregion
        #region 短信组
        /// <summary>
        /// 上传收件箱短信
        /// </summary>
        MsgIn = 30,

        /// <summary>
        /// 上传发件箱短信状态
        /// </summary>
        MsgOut = 31,
        #endregion
        #region 诊断组
        /// <summary>
        /// 测试呼出
        /// </summary>
        TestCallOut = 32,

        /// <summary>
        /// 号码可以呼出测试
        /// </summary>
        CheckNumberCall = 33,
        #endregion
        #region 录音、话单
        /// <summary>
        /// 呼叫话单
        /// </summary>
        Cdr = 40,
        /// <summary>
        /// 呼叫录音
        /// </summary>
        Record = 41,
        /// <summary>
        /// 申请删除录音
        /// </summary>
        DeleteRecord = 42,
        #endregion
        #region 设备管理组
        /// <summary>
        /// 重启设备
        /// </summary>
        Reboot = 43,

        /// <summary>
        /// 设备日志
        /// </summary>
        Logs = 44,

        /// <summary>
        /// 设备管理命令
        /// </summary>
        DeviceManageCommand = 45,

        /// <summary>
        /// 重启客户端
        /// </summary>
        RestartClient = 46,

        /// <summary>
        /// 重新验证
        /// </summary>
        HardReboot = 47,

        /// <summary>
        /// 扫描设备
        /// </summary>
        CheckDevice = 48,

        /// <summary>
        /// 设备指令执行结果
        /// </summary>
        SendCommandResult = 49,
        #endregion
    }
}
