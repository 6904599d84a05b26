namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// 冻结建议类型
    /// </summary>
    public enum CostFreezeSuggestType
    {
        /// <summary>
        /// -1失败
        /// </summary>
        失败 = -1,
        /// <summary>
        /// 0无建议
        /// </summary>
        无建议 = 0,
        /// <summary>
        /// 1建议解冻
        /// </summary>
        建议解冻 = 1,
        /// <summary>
        /// 2建议冻结
        /// </summary>
        建议冻结 = 2
    }
}
