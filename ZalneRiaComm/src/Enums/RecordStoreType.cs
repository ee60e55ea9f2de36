namespace ZalneRiaComm.Enums
{
    /// <summary>
    /// 录音存储方式
    /// </summary>
    public enum RecordStoreType : int
    {
        /// <summary>
        /// 本地存储
        /// </summary>
        服务器磁盘 = 0,
        /// <summary>
        /// 七牛云
        /// </summary>
        七牛云存储 = 1,
    }
}
