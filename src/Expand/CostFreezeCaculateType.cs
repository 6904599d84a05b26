using System.ComponentModel;

namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// 费用判断时，包含类型
    /// </summary>
    public enum CostFreezeCaculateType
    {
        /// <summary>
        /// 不包含本次结算
        /// </summary>
        [Description("不含本次新增金额")]
        不含=0,
        /// <summary>
        /// 包含本次结算的信息
        /// </summary>
        [Description("包含本次金额")]
        包含=1
    }
}
