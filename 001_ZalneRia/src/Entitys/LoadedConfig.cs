namespace ZalneRia.Entitys
{
    /// <summary>
    /// 云端连接配置（Data/ServerConf.json）
    /// </summary>
    public class LoadedConfig
    {
        public string? DefaultWebSocketHost { get; set; }
        public int DefaultWebSocketPort { get; set; }
        public bool DefaultWebSocketUseTls { get; set; }
        /// <summary>
        /// 服务器索取WebSocket账户时一并回复的重新验证地址
        /// </summary>
        public string? WebSocketReAuthUrl { get; set; }
        /// <summary>
        /// 验证服务器地址，以 / 结尾
        /// </summary>
        public string? AuthHost { get; set; }
    }
}
