/*
 * Static helper that shares a single HttpClient with a 10-second timeout. Its GetCallee takes a
 * SIM binding and a callee and returns an empty string.
 */
using ZalneRia.Entitys;
using System;
using System.Net.Http;
using System.Windows.Media;
using static ZalneRia.Tools.Global;

namespace ZalneRia.Engines
{
    public static class AGanYunKe
    {
        private static HttpClient HC =  new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(10),
        };

        /// <summary>
        /// 获取绑定关系  取关系中的被叫号码
        /// </summary>
        /// <param name="SCBI"></param>
        /// <param name="Callee"></param>
        /// <returns></returns>
        public static string? GetCallee(SimCardBindingInfo SCBI, string? Callee)
        {
            try
            {
                return "";
            }
            catch (Exception ex)
            {
                // The handler logs the message in red and returns null, so callers can tell a
                // failure from the empty result.
                WriteLog("[阿甘云客]", "获取呼出绑定失败:" + ex.Message, Brushes.Red);
                return null;
            }
        }
    }
}
