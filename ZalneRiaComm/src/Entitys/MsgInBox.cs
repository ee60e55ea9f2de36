using MiniExcelLibs.Attributes;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 短信收件箱Excel导入导出对象
    /// </summary>
    public class MsgInBox : MsgInBase
    {
        /// <summary>
        /// 短信卡
        /// </summary>
        [DisplayName("ICCID")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string ICCID { get; set; }

        /// <summary>
        /// 短信接收时间
        /// </summary>
        [DisplayName("接收时间")]
        [Required(ErrorMessage = "{0}为必填项")]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        public DateTime ReceiveTime { get; set; }
    }
}
