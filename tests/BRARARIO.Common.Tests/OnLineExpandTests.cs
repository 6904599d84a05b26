/*
 * Runs the expansion code against a seeded database and checks every table it writes to. xUnit
 * builds a new instance for each test, so the constructor's seeding comes before each one: a make
 * zone, schedules for order types 1 and 2, a BID usage, one drug, and two special items that share
 * a visible type. The main test sends several orders through ExpandOnLine and follows the results
 * into doses, charges, the queue, add-ons, tasks and logs. The other tests call SpecialOrder, the
 * log writers, AddTask and the data extensions directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BRARARIO.Common.Expand.Log;
using BRARARIO.Common.SITask;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Online expansion of the queue end to end, then special items, the expansion log,
    /// nursing tasks and the data helpers.
    /// </summary>
    public class OnLineExpandTests
    {
        private readonly ExpandHelper helper = new ExpandHelper();
        /// <summary>
        /// The test clock is today at 07:00. BID's 08:00 and 16:00 fall at start plus 1 and plus 9
        /// hours, both before the 22:00 cut-off, so each order gets exactly two doses.
        /// </summary>
        private readonly DateTime start = DateTime.Today.AddHours(7);

        public OnLineExpandTests()
        {
            Db.Reset();
            // Zone Z1 makes today and tomorrow; ward W01 expands drugs (1) and treatments (2) up to 22:00.
            Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1), ('Z1', @p1, 1)", DateTime.Today, DateTime.Today.AddDays(1));
            Db.Schedule("W01", 1, "22:00", "21:00");
            Db.Schedule("W01", 2, "22:00", "21:00");
            Db.Usage("BID", "08:00", "16:00");
            Db.Exec("INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount, ExpireHour) VALUES ('D001', N'支', 0, 0)");
            // S1 and S2 share VisibleType 1, which the special-order test relies on when S2
            // replaces S1.
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('S1', N'一级护理', 1, N'护理'), ('S2', N'二级护理', 1, N'护理')");
        }

        /// <summary>
        /// Returns one column's values in row order, so comparing the result with an array also
        /// checks the query's ordering.
        /// </summary>
        private static object[] Column(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        [Fact]
        public void ExpandOnLine_RoutesEachKindWritesItsDosesLogAndTasksAndReportsIt()
        {
            // With this parameter at 0, each dose is written already checked, as the CheckStatus,
            // CheckUser and CheckTime asserts below show.
            Db.SiteParam("公用_展开记录是否需要核对", "0");
            Db.Exec("INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES ('V004', 'C001', '04')");
            Db.Exec("INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime) VALUES ('V004', 'D01', 'W01', 'Z1', '02', 0, @p0)", start.AddDays(-1));
            Db.Order("T1", 1, "BID", start, itemCode: "S1");
            Db.Order("T4", 4, "BID", start);                                    // an examination: treatment path plus request task
            Db.Order("E1", 2, "BID", start, itemCode: "D001", visitNo: "V004"); // emergency visit "04"
            Db.Order("C1", 2, "BID", start, itemCode: "D001", isChemo: 1);
            Db.Order("D1", 2, "BID", start, itemCode: "D001", dose: 2m, price: 3.5m);
            Db.Order("X1", 1, "BID", start);
            Db.Exec("UPDATE dbo.MedItem SET Dose = NULL WHERE OrderNo = 'X1'");   // its dose record cannot be written

            // Dictionary.Add throws on a repeated key, so an order reported twice to either
            // callback fails the test.
            Dictionary<string, string> ok = new Dictionary<string, string>(), err = new Dictionary<string, string>();
            helper.ExpandOnLine((o, m, t) => ok.Add(o, m), (o, m, t) => err.Add(o, m), null, null);

            Assert.Equal(new[] { "C1", "D1", "E1", "T1", "T4" }, ok.Keys.OrderBy(o => o).ToArray());
            Assert.Contains("治疗展开成功", ok["T1"]);
            Assert.Contains("急诊药品展开成功", ok["E1"]);
            Assert.Contains("化疗药品展开成功", ok["C1"]);
            Assert.Contains("普通药品展开成功", ok["D1"]);
            // X1 is the single failure, and it reaches the error callback with the treatment error
            // message.
            Assert.Contains("展开治疗时发生错误", Assert.Single(err).Value);
            foreach (string orderNo in ok.Keys)
            {
                DataTable doses = Db.Query("SELECT o.PreExecTime, i.Dose, i.CheckStatus, i.CheckUser, i.CheckTime FROM dbo.MedExpanOrder o JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId WHERE o.OrderNo = @p0 ORDER BY o.PreExecTime", orderNo);
                Assert.Equal(new object[] { start.AddHours(1), start.AddHours(9) }, Column(doses, "PreExecTime"));
                Assert.Equal(new object[] { 1, 1 }, Column(doses, "CheckStatus"));   // checked on insert
                Assert.Equal("DBA", doses.Rows[0]["CheckUser"]);
                Assert.NotEqual(DBNull.Value, doses.Rows[0]["CheckTime"]);
                // D1 was ordered with dose 2, and every other order has dose 1.
                Assert.Equal(orderNo == "D1" ? 2m : 1m, doses.Rows[0]["Dose"]);
                // Each order's ExpandTime moves up to the cut-off, today at 22:00; the rerun at
                // the end depends on this.
                Assert.Equal(start.Date.AddHours(22), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", orderNo));
            }
            // D1 was priced at 3.5, and each of its two doses carries one charge row at that
            // price.
            Assert.Equal(new object[] { 3.5m, 3.5m }, Column(Db.Query("SELECT c.BillingPrice FROM dbo.MedExpandItemCharge c JOIN dbo.MedExpanOrder o ON o.RecordId = c.RecordId WHERE o.OrderNo = 'D1'"), "BillingPrice"));
            Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM dbo.MedExpanOrder WHERE OrderNo = 'X1'"));
            // X1 wrote no dose and stays queued, while every order that succeeded has left the
            // queue.
            Assert.Equal(new object[] { "X1" }, Column(Db.Query("SELECT OrderNo FROM dbo.ExpandMedOrderQueue"), "OrderNo"));
            Assert.Equal(new object[] { "S1" }, Column(Db.Query("SELECT ItemCode FROM dbo.MedOrderAddons WHERE VisitNo = 'V001'"), "ItemCode"));

            // Tasks: two doses each; drugs 1, treatments 2, and the examination's request 3 (once per dose).
            Assert.Equal(new object[] { 6L, 4L, 2L }, Column(Db.Query("SELECT TaskType, COUNT(*) AS N FROM dbo.SITask GROUP BY TaskType ORDER BY TaskType"), "N"));
            // OtherNo3 holds the pre-exec time as yyyy-MM-dd HH:mm:ss text, which sorts like the
            // times, so row 0 is D1's 08:00 dose. OtherNo1 holds the dose RecordId as text, which
            // is what the join matches on.
            Assert.Equal(new object[] { "C001", "V001", "D1-1", start.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"), "住院药品医嘱执行" },
                         Db.Query("SELECT t.ChartNo, t.VisitNo, t.OtherNo2, t.OtherNo3, t.OtherName FROM dbo.SITask t JOIN dbo.MedExpanOrder o ON CAST(o.RecordId AS varchar(50)) = t.OtherNo1 WHERE o.OrderNo = 'D1' ORDER BY OtherNo3").Rows[0].ItemArray);
            Assert.Equal(new object[] { "T4-1", "T4-1" }, Column(Db.Query("SELECT OtherNo1 FROM dbo.SITask WHERE TaskType = 3"), "OtherNo1"));

            // One order-level log per order, with the patient's department and ward; the failure is logged as status 0.
            DataTable logs = Db.Query("SELECT m.ExpandType, m.ExpandStatus, m.DepartNo, m.DepartName, m.DepartCode, m.ReMark, COUNT(d.LogDtID) AS N FROM dbo.Log_MedExpandMt m LEFT JOIN dbo.Log_MedExpandDt d ON d.LogMtID = m.LogMtID GROUP BY m.ExpandType, m.ExpandStatus, m.DepartNo, m.DepartName, m.DepartCode, m.ReMark ORDER BY m.ExpandStatus, m.ReMark");
            // Six orders give six order-level logs: X1's has status 0 and one detail row, and each
            // of the others has status 1 and one detail per dose.
            Assert.Equal(6, logs.Rows.Count);
            Assert.Equal(new object[] { 0, 1, 1, 1, 1, 1 }, Column(logs, "ExpandStatus"));
            Assert.Equal(new object[] { 1L, 2L, 2L, 2L, 2L, 2L }, Column(logs, "N"));
            Assert.All(logs.Rows.Cast<DataRow>(), r => Assert.Equal(new object[] { 1, "D01", "内科", "W01" }, new[] { r["ExpandType"], r["DepartNo"], r["DepartName"], r["DepartCode"] }));
            // Ordering by status puts X1's failed log first, and its remark names the order type
            // and number.
            Assert.Contains("医嘱类型：治疗 X1", logs.Rows[0]["ReMark"].ToString());

            // A queued order already expanded up to the same cut-off gets no dose twice.
            Db.Exec("INSERT INTO dbo.ExpandMedOrderQueue (OrderNo) VALUES ('T1'), ('D1')");
            ok.Clear();
            err.Clear();
            helper.ExpandOnLine((o, m, t) => ok.Add(o, m), (o, m, t) => err.Add(o, m), null, null);
            Assert.Equal(new[] { "D1", "T1" }, ok.Keys.OrderBy(o => o).ToArray());
            // T1 and D1 still have four doses in total, so the rerun reports success without
            // adding any.
            Assert.Equal(4L, Db.Scalar("SELECT COUNT(*) FROM dbo.MedExpanOrder WHERE OrderNo IN ('T1', 'D1')"));
        }

        [Fact]
        public void SpecialOrder_AddsTheItemOnceAndReplacesAnotherItemOfTheSameVisibleType()
        {
            // Two rows carry the same visit and item S1 with different check users, and a third
            // row carries an item that is not in the special-item set.
            DataTable dt = new DataTable();
            dt.Columns.Add("VisitNo");
            dt.Columns.Add("ItemCode");
            dt.Columns.Add("CheckUser");
            dt.Rows.Add("V001", "S1", "N1");
            dt.Rows.Add("V001", "S1", "N2");
            dt.Rows.Add("V001", "I001", "N1");   // not a special item
            Sql sql = new Sql("HealthCare");

            PubExpanHelper.SpecialOrder(sql, dt);
            DataTable addons = Db.Query("SELECT VisitNo, VisibleType, VisibleName, ItemCode, ItemName, UpdateUser, UpdateTime FROM dbo.MedOrderAddons");
            // Only one add-on row results: S1 is added once with the first row's user N1, I001 is
            // ignored, and UpdateTime holds today's date.
            Assert.Equal(new object[] { "V001", 1, "护理", "S1", "一级护理", "N1", DateTime.Today }, Assert.Single(addons.Rows.Cast<DataRow>()).ItemArray);

            // Without a CheckUser column the expansion user 9199 is recorded.
            DataTable noUser = new DataTable();
            noUser.Columns.Add("VisitNo");
            noUser.Columns.Add("ItemCode");
            noUser.Rows.Add("V001", "S2");
            PubExpanHelper.SpecialOrder(sql, noUser.Rows[0]);
            // S2 has the same VisibleType as S1, so the DataRow overload replaces S1 and the visit
            // still has a single add-on.
            DataRow row = Assert.Single(Db.Query("SELECT ItemCode, UpdateUser FROM dbo.MedOrderAddons").Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "S2", "9199" }, row.ItemArray);
        }

        [Fact]
        public void AddExpandLog_SkipsABatchLogWithoutDetailRows_SetLogWritesNothingWhenExpansionThrows()
        {
            // A batch log with no detail rows is refused.
            Assert.False(PubExpanHelper.AddExpandLog(PubCommon.CreateLogModel((int)ExpandLogType.批量展开, "", 1)));
            // SetLog returns false instead of passing on the exception, and the count below shows
            // that neither call wrote a log.
            Assert.False(PubExpanHelper.SetLog("T1", (o, m) => { throw new InvalidOperationException(); }));
            Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM dbo.Log_MedExpandMt"));

            LogModel batch = PubCommon.CreateLogModel((int)ExpandLogType.批量展开, "W01", 1);
            batch.MedExpandDtList.Add(new Log_MedExpandDtEntity { VisitNo = "V001", ItemNo = "T1-1", PreExecTime = start, UpdateTime = start });
            Assert.True(PubExpanHelper.AddExpandLog(batch));
            Assert.True(PubExpanHelper.AddExpandLog(PubCommon.CreateLogModel(1, "", 2)));   // order-level: kept without details
            DataTable logs = Db.Query("SELECT ExpandType, DepartNo, ReMark FROM dbo.Log_MedExpandMt ORDER BY ExpandType DESC");
            // In descending order, the batch log comes first with type 2, then the order-level log
            // with type 1.
            Assert.Equal(new object[] { 2, 1 }, Column(logs, "ExpandType"));
            // The batch created for W01 carries DepartNo D01, while the log created with an empty
            // string has no department.
            Assert.Equal(new object[] { "D01", DBNull.Value }, Column(logs, "DepartNo"));
            // After the insert, batch.MedExpandMt.LogMtID holds the new key, and the detail row is
            // stored under it.
            Assert.Equal("T1-1", Db.Scalar("SELECT ItemNo FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0", batch.MedExpandMt.LogMtID));
        }

        [Fact]
        public void AddTask_DrugTaskOnlyForTheGroupsMainRow()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ItemNo");
            dt.Columns.Add("PairItemNo");
            dt.Columns.Add("OrderType");
            dt.Rows.Add("P1", "P1", "2");
            dt.Rows.Add("P2", "P1", "2");   // second drug of group P1
            dt.Rows.Add("T2", "P1", "1");   // a treatment is never held back
            // Every row passes the same drug task type, so only the row's contents decide whether
            // a task is written.
            ExpandDB db = new ExpandInpDB();
            foreach (DataRow row in dt.Rows)
            {
                db.AddTask(new TaskModel { ChartNo = "C001", VisitNo = "V001", OtherNo1 = row["ItemNo"].ToString(), TaskType = TaskType.住院药品医嘱执行 }, row);
            }

            // P2's drug task is dropped because its PairItemNo P1 is not its own ItemNo. T2 has
            // the same mismatch but is written, because its order type is a treatment.
            Assert.Equal(new object[] { "P1", "T2" }, Column(Db.Query("SELECT OtherNo1 FROM dbo.SITask ORDER BY TaskId"), "OtherNo1"));
            Assert.Equal(1, Db.Scalar("SELECT TaskType FROM dbo.SITask WHERE OtherNo1 = 'P1'"));
        }

        [Fact]
        public void DataHelpers_HasDataAndDateTimeExtend()
        {
            DataTable dt = new DataTable();
            // HasData is an extension method, so it can be called on a null table; it returns
            // false there, just as for a table with no rows.
            Assert.False(((DataTable)null).HasData());
            Assert.False(dt.HasData());
            dt.Columns.Add("A");
            dt.Rows.Add("x");
            Assert.True(dt.HasData());

            DateTime t = new DateTime(2026, 12, 13, 8, 30, 45);
            // With yyyyMMdd only the day counts: 23:00 on the same day matches, and the next day
            // does not.
            Assert.True(t.DateEqual(t.Date.AddHours(23), "yyyyMMdd"));
            Assert.False(t.DateEqual(t.AddDays(1), "yyyyMMdd"));
            // Formatting with yyyy-MM-dd HH:mm drops the seconds, so 08:30:45 comes back as
            // 08:30:00.
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), t.ToFromat("yyyy-MM-dd HH:mm"));
        }
    }
}
