using ZalneRiaComm.Enums;

namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 七牛云上传用Token
    /// </summary>
    public class QiniuUploadToken
    {
        /// <summary>
        /// Selects where recordings are stored. Url, RK and Token apply only when the storage type
        /// is 七牛云存储.
        /// </summary>
        public RecordStoreType RST { get; set; }
        /// <summary>
        /// 七牛机房域名前缀
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 七牛云上传密钥
        /// </summary>
        public string RK { get; set; }
        /// <summary>
        /// 上传Token
        /// </summary>
        public string Token { get; set; }
    }
}
