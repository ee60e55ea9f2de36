using System;

namespace ZalneRia.Datas
{
    public static class StringHelper
    {
        /// <summary>
        /// 当前 Unix 时间戳（秒）
        /// </summary>
        public static long GetUnixTimestamp() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
