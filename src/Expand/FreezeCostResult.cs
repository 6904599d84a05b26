namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// 冻结费用返回结果
    /// </summary>
    public class FreezeCostResult
    {
        /// <summary>
        /// 是否冻结成功
        /// </summary>
        public bool IsSuccess = false;

        /// <summary>
        /// 失败原因
        /// </summary>
        public string FailedReason { get; set; }

        /// <summary>
        /// 病人诊疗号
        /// </summary>
        public string VisitNo { get; set; }

        /// <summary>
        /// 费用冻结状态
        /// </summary>
        public string CostFreezeStatus { get; set; }

        /// <summary>
        /// 医生指示(不冻结/冻结)
        /// </summary>
        public string CostFreezeSuggest { get; set; }

        /// <summary>
        /// 冻结日期
        /// </summary>
        public string CostFreezedDate { get; set; }
    }
}
