using System.Text;
using Newtonsoft.Json;
using ZalneRiaComm.Enums;
using ZalneRiaComm.WorkEntity;

namespace CommTools
{
    /// <summary>
    /// 云端通信帧：SocketData 信封的 UTF-8 JSON
    /// </summary>
    public static class CCVDCommander
    {
        public static byte[] PackCmd(CmdDataType cmd, object? data)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new SocketData { Cmd = cmd, Data = data }));
        }

        /// <summary>
        /// PackCmd 的逆过程；Data 为 JSON 值（文本、数字或对象）
        /// </summary>
        public static SocketData UnpackCmd(byte[] frame)
        {
            return JsonConvert.DeserializeObject<SocketData>(Encoding.UTF8.GetString(frame))
                ?? throw new JsonSerializationException("空的通信帧");
        }
    }
}
