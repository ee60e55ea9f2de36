/*
 * System.Text.Json shape for SIP account fields. The property names are lowercase as written
 * because System.Text.Json matches property names case-sensitively by default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using ZalneRia.Tools;


namespace ZalneRia.Entitys.ThirdApiData
{
    public class DeviceSipInfo
    {
        public string sipRealm { get; set; }
        public string ipPort { get; set; }
        public string sipPhone { get; set; }
        public string pwd { get; set; }
        public int? localPort { get; set; }
        public int? usedMin { get; set; }
        public int? maxMin { get; set; }
        public int? isRegster { get; set; }
        /// <summary>
        /// notReversal and statusCode also accept numbers sent as JSON strings, such as "0" or
        /// "200". The other int fields carry no such attribute.
        /// </summary>
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? notReversal { get; set; }
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? statusCode { get; set; }
    }
}
