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
        /// <summary>
        /// 向验证服务器重新验证时用的帐号与密钥，启动时放入 UIModels.ID/KEY
        /// </summary>
        public string? ID { get; set; }
        public string? KEY { get; set; }
    }
}
