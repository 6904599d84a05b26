/*
 * Inserts one row into dbo.SITask per AddNewTask call, binding the model's fields as parameters.
 * The database supplies TaskId and CreateTime, and Sql runs the insert on its own connection.
 */
namespace BRARARIO.Common.SITask
{
    /// <summary>
    /// 护理任务帮助：把展开记录或检查申请产生的任务记入任务表 SITask
    /// </summary>
    public class SITaskHelper
    {
        /// <summary>
        /// 新增任务
        /// </summary>
        /// <param name="model">任务</param>
        public void AddNewTask(TaskModel model)
        {
            Sql query = new Sql("HealthCare");
            query.Command.Clear();
            query.Command.Add("INSERT INTO dbo.SITask (TaskId, ChartNo, VisitNo, OtherNo1, OtherNo2, OtherNo3, OtherName, TaskType, CreateTime)");
            // NEXT VALUE FOR draws the id from dbo.Seq_SITask_TaskId and GETDATE stamps the server
            // time, so neither comes from the model.
            query.Command.Add("VALUES (NEXT VALUE FOR dbo.Seq_SITask_TaskId, @ChartNo, @VisitNo, @OtherNo1, @OtherNo2, @OtherNo3, @OtherName, @TaskType, GETDATE())");
            query.ParamByName("ChartNo").SetString(model.ChartNo);
            query.ParamByName("VisitNo").SetString(model.VisitNo);
            query.ParamByName("OtherNo1").SetString(model.OtherNo1);
            query.ParamByName("OtherNo2").SetString(model.OtherNo2);
            query.ParamByName("OtherNo3").SetString(model.OtherNo3);
            query.ParamByName("OtherName").SetString(model.OtherName);
            // Convert.ToInt32 turns the enum into its number, so 住院药品医嘱执行 is stored as 1.
            query.ParamByName("TaskType").SetInt32(model.TaskType);
            query.ExecuteNonQuery();
        }
    }
}
