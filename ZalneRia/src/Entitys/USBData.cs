/*
 * One serial-port message carrying its type, command id, payload, port and IMEI. Tcs holds a
 * TaskCompletionSource whose Task can be awaited until a string result is set.
 */
using ZalneRia.Enums;
using System.IO.Ports;
using System.Threading.Tasks;

namespace ZalneRia.Entitys
{
    public class USBData
    {
        public string? IMEI { get; set; }
        public SerialPort? SP { get; set; }
        public string? CmdID { get; set; }
        public USBCmdType DataType { get; set; }
        public TaskCompletionSource<string> Tcs { get; set; }
        public string? Data { get; set; }

        /// <summary>
        /// Formats the message as "DataType,CmdID,Data", where null members print empty; for
        /// example, a CMD with no id or data gives "CMD,,".
        /// </summary>
        public override string ToString()
        {
            return $"{DataType},{CmdID},{Data}";
        }
    }
}
