/*
 * Exercises the treatment-order expansion of ExpandHelper against the database that Db resets.
 * Each test lays down schedules, usages and orders through Db, calls one expansion method, then
 * reads back dose rows, charges, logs, tasks and the queue. The constructor runs before every
 * test, so each test starts from the same ward, patient, make days and BID usage. Times are
 * offsets from Day0, two days before today, so At(31) is yesterday 07:00 and At(48) is today at
 * midnight. A ward run calls GetDisposeBatchOrderByWard first, because its table and cut-off are
 * the input to ExpandDisposeProfileByWard.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Treatment (non-drug) orders expanded into dose records, by order and by ward.
    /// </summary>
    public class DisposeExpandTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so no helper state carries from one
        /// test to the next.
        /// </summary>
        private readonly ExpandHelper helper = new ExpandHelper();
        /// <summary>
        /// Two days back, so an order placed on Day0 spans two past days plus today; for example
        /// At(56) is today 08:00.
        /// </summary>
        private static readonly DateTime Day0 = DateTime.Today.AddDays(-2);

        /// <summary>Zone Z1 makes up orders every day from Day0 - 1 to today + 2; usage BID is at 08:00 and 16:00.</summary>
        public DisposeExpandTests()
        {
            Db.Reset();
            // Offsets -1 to 4 cover Day0 - 1 through today + 2, which holds the ward test's
            // cut-off of tomorrow 23:59:59.
            for (int d = -1; d <= 4; d++)
            {
                Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1)", Day0.AddDays(d));
            }
            Db.Usage("BID", "08:00", "16:00");
        }

        /// <summary>Ward W01's schedule time point for an order type (treatment by default).</summary>
        private static void Schedule(string preExpandHm, IOrderType type = IOrderType.诊疗)
        {
            // Passes the same time as both PreExpandHm and ExecTime, so the cut-off tests need not
            // tell the two apart.
            Db.Schedule("W01", (int)type, preExpandHm, preExpandHm);
        }

        private static DateTime At(double hoursAfterDay0)
        {
            return Day0.AddHours(hoursAfterDay0);
        }

        private static object ExpandTime(string orderNo)
        {
            // Null when the order row is missing, DBNull when ExpandTime is NULL, otherwise a
            // boxed DateTime that the asserts compare with At values.
            return Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", orderNo);
        }

        private static DataRow[] Doses(string orderNo)
        {
            // Joins each expanded order row to its item row by RecordId, so an order with two
            // doses yields two rows sorted by PreExecTime.
            return Db.Query(@"SELECT o.PreExecTime, o.PreExecLoc, i.ExecQty, i.TotDrugQty, i.TotDrugUnit, i.CheckStatus, i.CheckUser, i.CheckTime
                              FROM dbo.MedExpanOrder o JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId
                              WHERE o.OrderNo = @p0 ORDER BY o.PreExecTime", orderNo).Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>The first column of every row.</summary>
        private static object[] Column(string sql, params object[] values)
        {
            return Db.Query(sql, values).Rows.Cast<DataRow>().Select(r => r[0]).ToArray();
        }

        private static object[] Queue()
        {
            // Lists the queue entries of every order; tests use it to see whether an expansion
            // removed its order.
            return Column("SELECT OrderNo FROM dbo.ExpandMedOrderQueue");
        }

        [Fact]
        public void ExpandDisposeProfileByOrder_LongTermWritesDosesUpToTheWardCutOff()
        {
            // The cut-off is the first 20:00 after the start: an order at Day0 07:00 expands up to
            // Day0 20:00, which gives only the BID doses 08:00 and 16:00.
            Schedule("20:00");
            Db.Order("T1", 1, "BID", At(7), itemCode: "X01", price: 5m);
            // Marks X01 as a special item with VisibleType 4, whose name the expansion copies into
            // MedOrderAddons for the visit.
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('X01', N'吸氧', 4, N'处置')");

            Assert.True(helper.ExpandDisposeProfileByOrder("T1").Success);

            Assert.Equal(new[] { At(8), At(16) }, Db.DoseTimes("T1"));
            // A price makes Db.Order set IsCharge to 1, and each dose then gets one charge row at
            // that price.
            Assert.Equal(new object[] { 5m, 5m }, Column("SELECT BillingPrice FROM dbo.MedExpandItemCharge WHERE ItemNo = 'T1-1'"));
            Assert.Equal(At(20), ExpandTime("T1"));
            Assert.Equal("12", Db.Scalar("SELECT TreatStatus FROM dbo.MedItem WHERE OrderNo = @p0", "T1"));
            Assert.Empty(Queue());
            // One master log row per call, with one detail row for each dose written.
            DataRow log = Assert.Single(Db.Query("SELECT * FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            Assert.Equal(new object[] { 1, "D01", "内科", "W01" }, new[] { log["ExpandStatus"], log["DepartNo"], log["DepartName"], log["DepartCode"] });
            Assert.Equal(2L, Db.Scalar("SELECT COUNT(*) FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0", log["LogMtID"]));
            // SITask rows of type 2 carry each dose time as text in OtherNo3, hence the parse.
            Assert.Equal(new[] { At(8), At(16) }, Column("SELECT OtherNo3 FROM dbo.SITask WHERE TaskType = 2 ORDER BY 1").Select(t => DateTime.Parse((string)t)));
            Assert.Equal("吸氧", Db.Scalar("SELECT ItemName FROM dbo.MedOrderAddons WHERE VisitNo = @p0 AND VisibleType = 4", "V001"));
        }

        [Fact]
        public void ExpandDisposeByOrder_TemporaryOrderGetsOneDoseWithTheGivenQuantityPlaceAndTime()
        {
            Db.Order("P1", 1, "BID", At(7), longOrTemp: 2);

            // The quantity 3, place D01 and time At(9) come from the caller, not from usage BID.
            Assert.True(helper.ExpandDisposeByOrder("P1", 3m, null, "D01", At(9), "N1").Success);

            DataRow dose = Assert.Single(Doses("P1"));
            Assert.Equal(new object[] { At(9), "D01", 3m, 3m }, new[] { dose["PreExecTime"], dose["PreExecLoc"], dose["ExecQty"], dose["TotDrugQty"] });
            // The place name is looked up from Depart by the given code.
            Assert.Equal("内科", Db.Scalar("SELECT PreExecLocName FROM dbo.MedExpanOrder WHERE OrderNo = @p0", "P1"));
            // ExpandTime ends at the order start rather than the dose time, and the queue entry is
            // left in place.
            Assert.Equal(At(7), ExpandTime("P1"));
            Assert.Single(Queue());
        }

        [Fact]
        public void ExpandDisposeCxByOrder_ContinuousOrderGetsOneDoseOnlyWithAQuantity()
        {
            // Usage 9999 is the continuous case; C1 carries a price of 4 and C2 has none.
            Db.Order("C1", 1, "9999", At(7), price: 4m);
            Db.Order("C2", 1, "9999", At(7));

            Assert.True(helper.ExpandDisposeCxByOrder("C1", 2m, "N1", At(10)).Success);
            // A null quantity writes no dose, and C2's ExpandTime keeps the start At(7).
            Assert.True(helper.ExpandDisposeCxByOrder("C2", null, "N1", At(10)).Success);

            DataRow dose = Assert.Single(Doses("C1"));
            Assert.Equal(new object[] { At(10), 2m, 2m }, new[] { dose["PreExecTime"], dose["ExecQty"], dose["TotDrugQty"] });
            // Only C1 is charged, with one row at its price of 4.
            Assert.Equal(new object[] { 4m }, Column("SELECT BillingPrice FROM dbo.MedExpandItemCharge"));
            Assert.Empty(Doses("C2"));
            Assert.Equal(At(7), ExpandTime("C2"));
        }

        [Fact]
        public void ExpandDisposePrnByOrder_PrnOrderGetsOnePendingDoseNow_ContinuousOrderNone()
        {
            Db.Order("R1", 1, "8001", At(7));
            Db.Order("C1", 1, "9999", At(7));

            // The dose time comes from the clock, so the test brackets it by a second on either
            // side.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Assert.True(helper.ExpandDisposePrnByOrder("R1").Success);
            // A second call while R1's dose is still pending adds nothing.
            Assert.True(helper.ExpandDisposePrnByOrder("R1").Success);
            // The continuous order gets no PRN dose, yet the call still reports success.
            Assert.True(helper.ExpandDisposePrnByOrder("C1").Success);

            DateTime at = Assert.Single(Db.DoseTimes("R1"));
            Assert.InRange(at, before, DateTime.Now.AddSeconds(1));
            Assert.Empty(Doses("C1"));
            // Neither order leaves the queue.
            Assert.Equal(2, Queue().Length);
        }

        [Fact]
        public void GetDisposeBatchOrderByWard_ThenExpandDisposeProfileByWard_ExpandsTheWardToTomorrowsTreatmentPoint()
        {
            // A treatment point at 23:59:59 and a drug point at 06:00; the batch has to pick the
            // treatment one.
            Schedule("23:59:59");
            Schedule("06:00", IOrderType.药品);
            // Both orders start yesterday 07:00 (At(31)); D1 is a drug order and is left out of
            // the treatment batch.
            Db.Order("T1", 1, "BID", At(31));
            Db.Order("D1", 2, "BID", At(31));

            DateTime cutOff;
            DataTable orders = helper.GetDisposeBatchOrderByWard("Z1", "W01", out cutOff);
            // Tomorrow's treatment point: At(96) is midnight at Day0 + 4 days, and one second
            // earlier is tomorrow 23:59:59.
            Assert.Equal(At(96).AddSeconds(-1), cutOff);
            Assert.Equal("T1", Assert.Single(orders.Rows.Cast<DataRow>())["OrderNo"]);

            Assert.True(helper.ExpandDisposeProfileByWard("Z1", "W01", orders, cutOff));

            // BID from yesterday 08:00 to tomorrow 16:00, which is three days at two doses each.
            Assert.Equal(new[] { 32, 40, 56, 64, 80, 88 }.Select(h => At(h)), Db.DoseTimes("T1"));
            Assert.Equal(cutOff, ExpandTime("T1"));
            // The ward run also stamps the patient's bed with the cut-off.
            Assert.Equal(cutOff, Db.Scalar("SELECT UDDTime FROM dbo.Bed WHERE VisitNo = @p0", "V001"));
            DataRow log = Assert.Single(Db.Query("SELECT * FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            // ExpandType 2 marks the ward run, and the log keeps the cut-off as ExpandEndTime.
            Assert.Equal(new object[] { 2, 1, cutOff }, new[] { log["ExpandType"], log["ExpandStatus"], log["ExpandEndTime"] });
        }

        [Fact]
        public void CutOff_DefaultTimeTodayWhenTheWardHasNoTreatmentSchedule_CappedAtTreatTime()
        {
            // Only a drug schedule exists, so treatment orders fall back to the site's default
            // time of day.
            Schedule("20:00", IOrderType.药品);
            Db.SiteParam("公用_未设置展开时间的病区默认展开时间", "22:00");
            Db.Order("T1", 1, "BID", At(7));
            Db.Order("T2", 1, "BID", At(7));
            // T2's TreatTime of yesterday 12:00 caps its expansion below the default.
            Db.Exec("UPDATE dbo.MedItem SET TreatTime = @p0 WHERE OrderNo = 'T2'", At(36));

            helper.ExpandDisposeProfileByOrder("T1");
            helper.ExpandDisposeProfileByOrder("T2");

            Assert.Equal(new[] { 8, 16, 32, 40, 56, 64 }.Select(h => At(h)), Db.DoseTimes("T1"));
            // The default applies on today's date, giving today 22:00, so T1 gets the BID doses of
            // Day0, yesterday and today.
            Assert.Equal(DateTime.Today.AddHours(22), ExpandTime("T1"));
            // T2 stops at yesterday 08:00 (At(32)), the last dose before its TreatTime At(36).
            Assert.Equal(new[] { At(8), At(16), At(32) }, Db.DoseTimes("T2"));
        }

        [Fact]
        public void FirstDay_FirstDayNumSetsTheDosesOfTheStartDay()
        {
            Schedule("20:00");
            Db.Usage("TID", "08:00", "12:00", "16:00");
            // Each order starts at Day0 10:00, with the TID slots 12:00 and 16:00 left that day
            // and a cut-off of 20:00.
            foreach (int n in new[] { 0, 1, 3 })
            {
                Db.Order("F" + n, 1, "TID", At(10));
                Db.Exec("UPDATE dbo.MedItem SET FirstDayNum = @p0 WHERE OrderNo = @p1", n, "F" + n);
                Assert.True(helper.ExpandDisposeProfileByOrder("F" + n).Success);
            }

            // A value of 0 writes no dose on the start day, and with the cut-off on that same day
            // nothing is left.
            Assert.Empty(Db.DoseTimes("F0"));
            // A value of 1 keeps only the last remaining slot, 16:00.
            Assert.Equal(new[] { At(16) }, Db.DoseTimes("F1"));
            // A value of 3 exceeds the two remaining slots, so one dose is added at the start
            // time, 10:00.
            Assert.Equal(new[] { At(10), At(12), At(16) }, Db.DoseTimes("F3"));
        }

        [Fact]
        public void TemporaryAndDischargeOrders_OneDoseAtTheStartWithTheOrderQuantity_LongTermOnePerTimePoint()
        {
            Schedule("20:00");
            Db.Order("P1", 1, "BID", At(7), longOrTemp: 2);
            Db.Order("P2", 1, "BID", At(7));
            Db.Order("L1", 1, "BID", At(7));
            // P2 is a long-term order, but its discharge flag makes it expand like the temporary
            // P1.
            Db.Exec("UPDATE dbo.MedOrder SET DischargeMedication = 1 WHERE OrderNo = 'P2'");

            foreach (string o in new[] { "P1", "P2", "L1" })
            {
                Assert.True(helper.ExpandDisposeProfileByOrder(o).Success);
            }

            foreach (string o in new[] { "P1", "P2" })
            {
                DataRow dose = Assert.Single(Doses(o));
                // One dose at the start At(7), with the total quantity and unit that Db.Order gave
                // the item.
                Assert.Equal(new object[] { At(7), 1m, "支" }, new[] { dose["PreExecTime"], dose["TotDrugQty"], dose["TotDrugUnit"] });
                Assert.Equal(At(7), ExpandTime(o));
            }
            Assert.Equal(new[] { At(8), At(16) }, Db.DoseTimes("L1"));
            // Every order left the queue after its expansion.
            Assert.Empty(Queue());
        }

        [Fact]
        public void SecondRun_UpToTheSameCutOffWritesNoDoseTwice()
        {
            Schedule("20:00");
            Db.Order("T1", 1, "BID", At(7));

            helper.ExpandDisposeProfileByOrder("T1");
            helper.ExpandDisposeProfileByOrder("T1");
            // Even from the order's start again, the ward run skips the dose times already written.
            Db.Exec("UPDATE dbo.MedOrder SET ExpandTime = NULL");
            // The returned cut-off is ignored, and the ward run is bounded by At(20) passed
            // directly.
            DateTime cutOff;
            Assert.True(helper.ExpandDisposeProfileByWard("Z1", "W01", helper.GetDisposeBatchOrderByWard("Z1", "W01", out cutOff), At(20)));

            Assert.Equal(new[] { At(8), At(16) }, Db.DoseTimes("T1"));
            // Only two tasks exist, so the reruns added no SITask rows either.
            Assert.Equal(2L, Db.Scalar("SELECT COUNT(*) FROM dbo.SITask WHERE VisitNo = @p0", "V001"));
        }

        [Fact]
        public void OrderMissingFromTheViews_LoggedWithExpandStatus2AndReportedAsSuccess()
        {
            Db.Order("M1", 1, "BID", At(7));
            // Without its item, the expansion finds no data for the order.
            Db.Exec("DELETE FROM dbo.MedItem WHERE OrderNo = 'M1'");

            // The call reports success, but the log records status 2 and the order stays queued.
            Assert.True(helper.ExpandDisposeProfileByOrder("M1").Success);

            DataRow log = Assert.Single(Db.Query("SELECT * FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            Assert.Equal(2, log["ExpandStatus"]);
            Assert.Contains("查找数据失败", (string)log["ReMark"]);
            Assert.Empty(Doses("M1"));
            Assert.Single(Queue());
        }

        [Fact]
        public void CheckSiteParameter_Zero_RecordsInsertedAlreadyChecked()
        {
            Db.Order("P1", 1, "BID", At(7), longOrTemp: 2);
            Db.Order("P2", 1, "BID", At(7), longOrTemp: 2);

            // P1 is expanded before the site parameter exists, so its record stays unchecked, with
            // no user or time.
            helper.ExpandDisposeProfileByOrder("P1");
            // A value of 0 makes new records come out already checked by DBA, with a check time.
            Db.SiteParam("公用_展开记录是否需要核对", "0");
            helper.ExpandDisposeProfileByOrder("P2");

            DataRow p1 = Doses("P1")[0], p2 = Doses("P2")[0];
            Assert.Equal(new object[] { 0, DBNull.Value, DBNull.Value }, new[] { p1["CheckStatus"], p1["CheckUser"], p1["CheckTime"] });
            Assert.Equal(new object[] { 1, "DBA" }, new[] { p2["CheckStatus"], p2["CheckUser"] });
            Assert.IsType<DateTime>(p2["CheckTime"]);
        }
    }
}
