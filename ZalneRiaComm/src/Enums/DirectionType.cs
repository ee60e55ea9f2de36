namespace ZalneRiaComm.Enums
{
    /// <summary>
    /// 呼叫方向
    /// </summary>
    public enum DirectionType : int
    {
        /// <summary>
        /// 外呼
        /// </summary>
        呼出 = 0,
        /// <summary>
        /// 座席呼入
        /// </summary>
        呼入 = 1
    }
}
