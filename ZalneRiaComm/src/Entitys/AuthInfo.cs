namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 策略授权信息
    /// </summary>
    public class AuthInfo
    {
        /// <summary>
        /// 授权激活码
        /// </summary>
        public string? SC { get; set; }

        /// <summary>
        /// Sits beside SC, the activation code. Msg holds the licence term, where 0 means lifetime.
        /// </summary>
        public string? AL { get; set; }

        /// <summary>
        /// 授权期限，0表示终身有效
        /// </summary>
        public string? Msg { get; set; }
    }
}
