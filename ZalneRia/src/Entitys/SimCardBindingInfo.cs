/*
 * Bindable row that ties a SIM's ICCID to a phone number, enterprise and user ids, a binding
 * number and a memo. It is stored with LiteDB and exchanged with Excel through MiniExcel. ICCID
 * has no field of its own and reads and writes Id, so the ICCID is the LiteDB document key, and
 * setting Id directly raises no change notice.
 */
using LiteDB;
using MiniExcelLibs.Attributes;
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 卡号与机器、企业关系绑定对象
    /// 将用户数据与机器数据绑定到一起
    /// 卡号-绑定关系-用户
    /// </summary>
    public  class SimCardBindingInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 唯一编号
        /// </summary>
        [ExcelIgnore]
        public string? Id { get; set; }
        /// <summary>
        /// ICCID
        /// </summary>
        public string? ICCID { get { return Id; } set { Id = value; OnPropertyChanged(nameof(ICCID)); } }
        string? phoneNumber;
        /// <summary>
        /// 卡号码
        /// </summary>
        [ExcelColumnName("卡号码")]
        public string PhoneNumber { get => phoneNumber; set { phoneNumber = value; OnPropertyChanged(nameof(PhoneNumber)); } }
        /// <summary>
        /// IsInserted is excluded from both BSON and Excel, so it lives only in memory and starts
        /// false on every load.
        /// </summary>
        bool isInserted;
        /// <summary>
        /// 是否插入
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore]
        public bool IsInserted { get => isInserted; set { isInserted = value; OnPropertyChanged(nameof(IsInserted)); } }
        /// <summary>
        /// The ids are nullable ints, so a record can carry no enterprise or user and still differ
        /// from id 0.
        /// </summary>
        int? enterpriseId;
        /// <summary>
        /// 企业id
        /// </summary>
        [ExcelColumnName("企业id")]
        public int? EnterpriseId { get => enterpriseId; set { enterpriseId = value; OnPropertyChanged(nameof(EnterpriseId)); } }
        int? userId;
        /// <summary>
        /// 用户id
        /// </summary>
        [ExcelColumnName("用户id")]
        public int? UserId { get => userId; set { userId = value; OnPropertyChanged(nameof(UserId)); } }
        /// <summary>
        /// IMEI is kept out of LiteDB, but without ExcelIgnore it is still exported, under its
        /// property name.
        /// </summary>
        string imei;
        /// <summary>
        /// 设备IMEI
        /// </summary>
        [BsonIgnore]
        public string IMEI { get => imei; set { imei = value; OnPropertyChanged(nameof(IMEI)); } }
        /// <summary>
        /// BindId is plain text and the only binding field with its own Excel column besides the
        /// ids, phone number and memo.
        /// </summary>
        string bindId;
        /// <summary>
        /// 绑定编号
        /// </summary>
        [ExcelColumnName("绑定编号")]
        public string BindId { get => bindId; set { bindId = value; OnPropertyChanged(nameof(BindId)); } }
        /// <summary>
        /// 备注
        /// </summary>
        string memo;
        /// <summary>
        /// The column attribute applies to the MEMO property; the doc comment above it describes
        /// the memo field.
        /// </summary>
        [ExcelColumnName("备注")]
        public string MEMO { get => memo; set { memo = value; OnPropertyChanged(nameof(MEMO)); } }
    }
}
