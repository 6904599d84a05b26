namespace BRARARIO.Common.Expand.Log
{
    /// <summary>
    /// 展开日志类型（单条医嘱展开为 1）
    /// </summary>
    public enum ExpandLogType
    {
        /// <summary>
        /// 病区批量展开
        /// </summary>
        批量展开 = 2,
    }
}
