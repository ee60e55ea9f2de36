namespace ZalneRia.Enums
{
    /// <summary>
    /// 设置类型
    /// </summary>
    public enum SetupType
    {
        /// <summary>
        /// 查询
        /// </summary>
        Select,
        /// <summary>
        /// 更新
        /// </summary>
        Update
    }
}
