// Stand-in for the Qiniu cloud storage SDK, which no registry here serves. FormUploader uploads the bytes
// with an HTTP form post to the upload host of the configured zone and hands back the answer's status code
// and text; only the members the program calls.
using System;
using System.Net.Http;

namespace Qiniu.Http
{
    public class HttpResult
    {
        /// <summary>
        /// The HTTP status code of the answer, or -1 when no answer came.
        /// </summary>
        public int RefCode { get; set; }
        public string? Text { get; set; }
    }
}

namespace Qiniu.Storage
{
    public enum ChunkUnit
    {
        U512K = 4
    }

    /// <summary>
    /// A storage region: the hosts that take uploads.
    /// </summary>
    public class Zone
    {
        public Zone(string srcUpHost, string cdnUpHost)
        {
            SrcUpHost = srcUpHost;
            CdnUpHost = cdnUpHost;
        }

        public string SrcUpHost { get; }
        public string CdnUpHost { get; }

        public static readonly Zone ZONE_CN_South = new Zone("up-z2.qiniup.com", "upload-z2.qiniup.com");
    }

    public class Config
    {
        public Zone Zone { get; set; } = Zone.ZONE_CN_South;
        public bool UseHttps { get; set; }
        public bool UseCdnDomains { get; set; }
        public ChunkUnit ChunkSize { get; set; } = ChunkUnit.U512K;

        /// <summary>
        /// The upload address that Zone, UseHttps and UseCdnDomains select.
        /// </summary>
        public string UploadUrl => (UseHttps ? "https://" : "http://") + (UseCdnDomains ? Zone.CdnUpHost : Zone.SrcUpHost);
    }

    /// <summary>
    /// Optional upload parameters; none are sent by this stand-in.
    /// </summary>
    public class PutExtra
    {
    }

    public class FormUploader
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Config config;

        public FormUploader(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Posts the bytes as the form fields token, key and file.
        /// </summary>
        public Qiniu.Http.HttpResult UploadData(byte[] data, string key, string token, PutExtra? extra)
        {
            try
            {
                using var form = new MultipartFormDataContent
                {
                    { new StringContent(token), "token" },
                    { new StringContent(key), "key" },
                    { new ByteArrayContent(data), "file", key }
                };
                using var response = Client.PostAsync(config.UploadUrl, form).GetAwaiter().GetResult();
                return new Qiniu.Http.HttpResult
                {
                    RefCode = (int)response.StatusCode,
                    Text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult()
                };
            }
            catch (Exception e)
            {
                return new Qiniu.Http.HttpResult { RefCode = -1, Text = e.Message };
            }
        }
    }
}
