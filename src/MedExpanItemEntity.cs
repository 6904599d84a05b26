using System;

namespace BRARARIO.Common
{
    /// <summary>
    /// 医嘱执行明细（表 MedExpanItem 的一行）
    /// </summary>
    [Serializable]
    public class MedExpanItemEntity
    {
        /// <summary>
        /// 记录ID
        /// </summary>
        public int RecordId { get; set; }
        /// <summary>
        /// 医嘱明细号
        /// </summary>
        public string ItemNo { get; set; }
        /// <summary>
        /// 医嘱号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        public int SeqNo { get; set; }
        /// <summary>
        /// 项目代码
        /// </summary>
        public string ItemCode { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        public string ItemName { get; set; }
        /// <summary>
        /// 剂量
        /// </summary>
        public decimal Dose { get; set; }
        /// <summary>
        /// 剂量单位
        /// </summary>
        public string DoseUnit { get; set; }
        /// <summary>
        /// 体表面积剂量
        /// </summary>
        public decimal SquareDose { get; set; }
        /// <summary>
        /// 频次代码
        /// </summary>
        public string UsageNo { get; set; }
        /// <summary>
        /// 频次
        /// </summary>
        public string Usage { get; set; }
        /// <summary>
        /// 途径代码
        /// </summary>
        public string WayNo { get; set; }
        /// <summary>
        /// 途径名称
        /// </summary>
        public string WayName { get; set; }
        /// <summary>
        /// 途径类型
        /// </summary>
        public string WayType { get; set; }
        /// <summary>
        /// 持续时间
        /// </summary>
        public int? KeepTime { get; set; }
        /// <summary>
        /// 总量
        /// </summary>
        public decimal TotQty { get; set; }
        /// <summary>
        /// 执行量
        /// </summary>
        public decimal? ExecQty { get; set; }
        /// <summary>
        /// 是否自备
        /// </summary>
        public bool IsSelf { get; set; }
        /// <summary>
        /// 是否研磨
        /// </summary>
        public bool IsMill { get; set; }
        /// <summary>
        /// 标记
        /// </summary>
        public string Mark { get; set; }
        /// <summary>
        /// 嘱托
        /// </summary>
        public string Advise { get; set; }
        /// <summary>
        /// 库房号
        /// </summary>
        public string InvNo { get; set; }
        /// <summary>
        /// 库位
        /// </summary>
        public string InvLoc { get; set; }
        /// <summary>
        /// 预计记账日期
        /// </summary>
        public DateTime PreAccountDate { get; set; }
        /// <summary>
        /// 是否计费
        /// </summary>
        public bool IsCharge { get; set; }
        /// <summary>
        /// 收费号
        /// </summary>
        public string ChargeNo { get; set; }
        /// <summary>
        /// 时间戳
        /// </summary>
        public int TimeStamp { get; set; }
        /// <summary>
        /// 组号
        /// </summary>
        public string PairNo { get; set; }
        /// <summary>
        /// 组医嘱明细号
        /// </summary>
        public string PairItemNo { get; set; }
        /// <summary>
        /// 申请单号
        /// </summary>
        public string ApplyNo { get; set; }
        /// <summary>
        /// 自付比例
        /// </summary>
        public decimal SelfScale { get; set; }
        /// <summary>
        /// 医保等级
        /// </summary>
        public string NhiLevel { get; set; }
        /// <summary>
        /// 发药总量
        /// </summary>
        public decimal? TotDrugQty { get; set; }
        /// <summary>
        /// 发药单位
        /// </summary>
        public string TotDrugUnit { get; set; }
        /// <summary>
        /// 药品规格
        /// </summary>
        public string DrugSpec { get; set; }
        /// <summary>
        /// 可退数量
        /// </summary>
        public decimal? RetreatNum { get; set; }
        /// <summary>
        /// 项目来源
        /// </summary>
        public int ItemSource { get; set; }
        /// <summary>
        /// 更新人
        /// </summary>
        public string UpdateUser { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateTime { get; set; }
        /// <summary>
        /// 用药天数
        /// </summary>
        public int? DrugDays { get; set; }
        /// <summary>
        /// 大类
        /// </summary>
        public string BigType { get; set; }
        /// <summary>
        /// 医嘱类别
        /// </summary>
        public int? OrderType { get; set; }
        /// <summary>
        /// 滴速
        /// </summary>
        public int? Rate { get; set; }
        /// <summary>
        /// 滴速单位
        /// </summary>
        public string RateUnit { get; set; }
        /// <summary>
        /// 取药方式
        /// </summary>
        public string TakeMedWay { get; set; }
        /// <summary>
        /// 避光标志
        /// </summary>
        public int? LucifugalFlag { get; set; }
        /// <summary>
        /// 给药顺序
        /// </summary>
        public string MedicationSeq { get; set; }
        /// <summary>
        /// 长期临时标志
        /// </summary>
        public int? LongOrTempFlag { get; set; }
        /// <summary>
        /// 医嘱类型
        /// </summary>
        public int MedType { get; set; }
        /// <summary>
        /// 临时序号
        /// </summary>
        public int? TempNo { get; set; }
        /// <summary>
        /// 冻结标志
        /// </summary>
        public int? FreezeFlag { get; set; }
        /// <summary>
        /// 冻结时间
        /// </summary>
        public DateTime? FreezeTime { get; set; }
        /// <summary>
        /// 解冻时间
        /// </summary>
        public DateTime? UnfreezeTime { get; set; }
        /// <summary>
        /// 出院带药
        /// </summary>
        public int? DischargeMedication { get; set; }
        /// <summary>
        /// 执行状态
        /// </summary>
        public string ExecStatus { get; set; }
        /// <summary>
        /// 状态变更时间
        /// </summary>
        public DateTime StatusChangeTime { get; set; }
        /// <summary>
        /// 核对状态
        /// </summary>
        public int CheckStatus { get; set; }
        /// <summary>
        /// 核对人
        /// </summary>
        public string CheckUser { get; set; }
        /// <summary>
        /// 核对时间
        /// </summary>
        public DateTime? CheckTime { get; set; }
        /// <summary>
        /// 执行人工号
        /// </summary>
        public string ExecuteUserId1 { get; set; }
        /// <summary>
        /// 执行人姓名
        /// </summary>
        public string ExecuteUserName1 { get; set; }
        /// <summary>
        /// 执行时间
        /// </summary>
        public DateTime? ExecuteTime { get; set; }
        /// <summary>
        /// 药品展开类型
        /// </summary>
        public int? DrugExpandType { get; set; }
        /// <summary>
        /// 当前状态标志
        /// </summary>
        public int CurrStatusFlag { get; set; }
        /// <summary>
        /// 打印剂量
        /// </summary>
        public string PrintDose { get; set; }
        /// <summary>
        /// 除数
        /// </summary>
        public decimal? Divisor { get; set; }
        /// <summary>
        /// 除数单位
        /// </summary>
        public string DivisorUnit { get; set; }
        /// <summary>
        /// 除数单位剂量
        /// </summary>
        public decimal? DivisorUnitDose { get; set; }
        /// <summary>
        /// 每次发药量
        /// </summary>
        public decimal? EveryTotDrugQty { get; set; }
        /// <summary>
        /// 打印标志
        /// </summary>
        public string PrintFlag { get; set; }
    }
}
