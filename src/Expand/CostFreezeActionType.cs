namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// 费用冻结动作类型。
    /// </summary>
    public enum CostFreezeActionType
    {
        /// <summary>
        /// 1冻结查询
        /// </summary>
        查询 = 1,

        /// <summary>
        /// 2冻结
        /// </summary>
        冻结 = 2,

        /// <summary>
        /// 3解冻
        /// </summary>
        解冻 = 3,
        /// <summary>
        /// 4冻结金额
        /// </summary>
        冻结金额 = 4
    }
}
