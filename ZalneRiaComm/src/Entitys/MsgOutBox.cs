using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using MiniExcelLibs.Attributes;

namespace ZalneRiaComm.Entitys
{
    /// <summary>
    /// 短信发件箱Excel导入导出对象
    /// </summary>
    public class MsgOutBox : MsgOutBase
    {
        /// <summary>
        /// 短信卡
        /// </summary>
        [DisplayName("ICCID")]
        [Required(ErrorMessage = "{0}为必填项")]
        public string ICCID { get; set; }

        /// <summary>
        /// 短信发送状态
        /// </summary>
        public bool SendStatus { get; set; }


        /// <summary>
        /// 短信发送时间
        /// </summary>
        [DisplayName("发送时间")]
        [Required(ErrorMessage = "{0}为必填项")]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        public DateTime SendTime { get; set; }
    }


}
