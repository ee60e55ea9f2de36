using ZalneRia.Entitys;
using NewLife.IO;
using System.IO;

namespace ZalneRia.Tools
{
    public static class CsvDbHelper
    {
        /// <summary>
        /// Device records are matched on IMEI, so a second record with the same IMEI is treated as
        /// the same device.
        /// </summary>
        public static CsvDb<ZalneRiaDevice> GetDeviceDb() => new CsvDb<ZalneRiaDevice>((x, y) => x.IMEI == y.IMEI) { FileName = Path.Combine(Global.LoadConfPath, "device.db") };
        /// <summary>
        /// Messages are also matched on IMEI and are stored in their own file beside device.db.
        /// </summary>
        public static CsvDb<SMS> GetSmsDb() => new CsvDb<SMS>((x, y) => x.IMEI == y.IMEI) { FileName = Path.Combine(Global.LoadConfPath, "sms.db") };
    }
}
