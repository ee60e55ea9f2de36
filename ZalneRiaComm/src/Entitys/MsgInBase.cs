/*
 * Required fields of an inbox text message, each checked through data annotations, with {0} filled
 * by the DisplayName.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 短信收件箱内容对象
    /// </summary>
    public class MsgInBase
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only text, since AllowEmptyStrings defaults
        /// to false.
        /// </summary>
        [DisplayName("发件人")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string Sender { get; set; }

        /// <summary>
        /// 短信内容
        /// </summary>
        [DisplayName("短信内容")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string Msg { get; set; }

        [DisplayName("IMEI")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string IMEI { get; set; }
    }
}
