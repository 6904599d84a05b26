namespace BRARARIO.Common.SITask
{
    /// <summary>
    /// 护理任务
    /// </summary>
    public class TaskModel
    {
        /// <summary>病历号</summary>
        public string ChartNo { get; set; }
        /// <summary>就诊号</summary>
        public string VisitNo { get; set; }
        /// <summary>关联号1（执行记录ID或医嘱明细号）</summary>
        public string OtherNo1 { get; set; }
        /// <summary>关联号2（组号）</summary>
        public string OtherNo2 { get; set; }
        /// <summary>关联号3（预定执行时间）</summary>
        public string OtherNo3 { get; set; }
        /// <summary>任务名称</summary>
        public string OtherName { get; set; }
        /// <summary>任务类型</summary>
        public TaskType TaskType { get; set; }
    }

    /// <summary>
    /// 任务类型
    /// </summary>
    public enum TaskType
    {
        /// <summary>住院药品医嘱执行</summary>
        住院药品医嘱执行 = 1,
        /// <summary>住院治疗医嘱执行</summary>
        住院治疗医嘱执行 = 2,
        /// <summary>住院检查申请</summary>
        住院检查申请 = 3,
    }
}
