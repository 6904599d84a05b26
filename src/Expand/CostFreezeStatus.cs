namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// Only 已冻结 means charges are frozen; -1 marks a failed call, not a state.
    /// </summary>
    public enum CostFreezeStatus
    {
        /// <summary>
        /// -1表示失败
        /// </summary>
        失败 = -1,
        /// <summary>
        /// 0 表示未冻结
        /// </summary>
        未冻结= 0,
        /// <summary>
        /// 1表示已冻结
        /// </summary>
        已冻结 = 1,
        /// <summary>
        /// 2表示永不冻结
        /// </summary>
        永不冻结 = 2
    }
}
