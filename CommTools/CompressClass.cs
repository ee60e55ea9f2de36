using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace CommTools
{
    /// <summary>
    /// 上报数据压缩：UTF-8 文本经 GZip 压缩后转为 Base64
    /// </summary>
    public static class CompressClass
    {
        public static string Compress(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        public static Task<string> CompressAsync(string text)
        {
            return Task.Run(() => Compress(text));
        }

        /// <summary>
        /// Compress 的逆过程
        /// </summary>
        public static string Decompress(string base64)
        {
            using var input = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
            using var reader = new StreamReader(input, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
