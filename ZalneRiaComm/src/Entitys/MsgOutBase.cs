/*
 * Outgoing text message fields: an optional send ID plus receiver, content and IMEI, each required
 * through data annotations, with {0} filled by the DisplayName.
 */
using MiniExcelLibs.Attributes;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 发件箱基础对象
    /// </summary>
    public class MsgOutBase
    {
        /// <summary>
        /// 手机下发短信时的唯一性ID
        /// </summary>
        public string? SendId { get; set; }
        /// <summary>
        /// 收件人
        /// </summary>
        [DisplayName("收件人")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string Receiver { get; set; }

        /// <summary>
        /// 短信内容
        /// </summary>
        [DisplayName("短信内容")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string Msg { get; set; }

        /// <summary>
        /// IMEI follows the same required rule, while SendId has no attributes and may stay null.
        /// </summary>
        [DisplayName("IMEI")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string IMEI { get; set; }
    }
}
