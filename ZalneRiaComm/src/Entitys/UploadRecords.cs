namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 上传的录音文件实体
    /// </summary>
    public class UploadRecord
    {
        /// <summary>
        /// 录音文件名称
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 是否本地存储
        /// </summary>
        public bool IsLocal { get; set; }
        /// <summary>
        /// 七牛对象网址
        /// </summary>
        public string? UploadUrl { get; set; }
        /// <summary>
        /// 七牛上传密钥
        /// </summary>
        public string? UploadKey { get; set; }
    }

    /// <summary>
    /// 录音上传信息
    /// </summary>
    public class RecordUploadInfo : UploadRecord
    {
        /// <summary>
        /// IMEI编码
        /// </summary>
        public string IMEI { get; set; }

        /// <summary>
        /// 通话ID
        /// </summary>
        public string CallID { get; set; }

        /// <summary>
        /// 通话时长
        /// </summary>
        public int Duration { get; set; }
        /// <summary>
        /// DirName, RecordUrl and UploadStartTime are optional extras to the record's upload
        /// details.
        /// </summary>
        public string? DirName { get; set; }
        public string? RecordUrl { get; set; }
        /// <summary>
        /// Unsigned 32-bit value, so it can never be negative.
        /// </summary>
        public uint UploadStartTime { get; set; }
    }
}
